using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using MileLia;
using MobileDeviceInterop;

namespace DeviceArchiveServices
{
	/// <summary>
	/// Client of file_relay: asks for one source and saves the archive the device streams back.
	/// </summary>
	internal class ArchiveClient : ServiceClientBase, IDisposable
	{
		internal ArchiveClient(iPhoneDevice device) : base(device)
		{
		}

		protected override string ServiceName
		{
			get { return "com.apple.mobile.file_relay"; }
		}

		/// <summary>
		/// Saves the archive of the source to savePath: 0 on success, -1 when the device refused or
		/// sent nothing.
		/// </summary>
		internal int RelayToFile(RelayType relayType, string savePath)
		{
			lock (this)
			{
				try
				{
					if (!StartService() || !SendPropertyList(new Dictionary<object, object> { { "Sources", new object[] { relayType.ToString() } } }))
					{
						return -1;
					}
					Dictionary<object, object> reply = ReceiveMessage() as Dictionary<object, object>;
					if (reply == null || !"Acknowledged".Equals(reply.ContainsKey("Status") ? reply["Status"] : null))
					{
						return -1;
					}
					long total = 0;
					using (FileStream file = File.Create(savePath))
					{
						byte[] buffer = new byte[65536];
						int count;
						while ((count = MobileDeviceNative.Recv(ServiceSocketHandle, buffer, buffer.Length, SocketFlags.None)) > 0)
						{
							file.Write(buffer, 0, count);
							total += count;
						}
					}
					return total > 0 ? 0 : -1;
				}
				finally
				{
					CloseService();
				}
			}
		}

		public void Dispose()
		{
			CloseService();
		}
	}
}
