/*
 * Carries one connection notification as event data: the connect mode and the message, both set
 * once by the constructor and read-only afterwards.
 */
using System;
using MileLia.EventHandler;

namespace MileLia
{
	public class NotificationMessage : EventArgs
	{
		public ConnectMode ConnectMode
		{
			get;
			private set;
		}

		public MileLia.EventHandler.ConnectNotificationMessage Message
		{
			get;
			private set;
		}

		public NotificationMessage(ConnectMode connectMode, MileLia.EventHandler.ConnectNotificationMessage connectNotification)
		{
			ConnectMode = connectMode;
			Message = connectNotification;
		}
	}
}
