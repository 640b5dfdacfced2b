using System;
using System.Collections.Generic;
using System.Net.Sockets;
using MileLia.CFLib;
using MobileDeviceInterop;

namespace MileLia
{
	/// <summary>
	/// Client of one device service. The service is started through the device, and each message is
	/// a property list framed as a 4-byte big-endian length followed by the plist bytes.
	/// </summary>
	public abstract class ServiceClientBase
	{
		protected iPhoneDevice iDevice;

		private IntPtr serviceSocket;

		private IntPtr serviceConnection;

		protected ServiceClientBase(iPhoneDevice device)
		{
			iDevice = device;
		}

		protected abstract string ServiceName { get; }

		/// <summary>
		/// Whether the service may be started on a device that is not activated.
		/// </summary>
		protected virtual bool AllowUnactivated
		{
			get { return true; }
		}

		internal IntPtr ServiceSocketHandle
		{
			get { return serviceSocket; }
		}

		/// <summary>
		/// Starts the service, closing a connection this client still holds. An unactivated device is
		/// refused where the service does not allow it.
		/// </summary>
		protected bool StartService()
		{
			CloseService();
			if (!AllowUnactivated && !iDevice.IsActivated)
			{
				return false;
			}
			return iDevice.StartServiceSocket(ServiceName, ref serviceSocket, ref serviceConnection) == 0 && serviceSocket != IntPtr.Zero;
		}

		protected void CloseService()
		{
			iDevice.ReleaseSocket(ref serviceSocket);
			serviceConnection = IntPtr.Zero;
		}

		protected bool SendPropertyList(Dictionary<object, object> message)
		{
			byte[] plist = CFConverter.GetXMLFormatPropertyListBytes(message);
			if (plist == null || serviceSocket == IntPtr.Zero)
			{
				return false;
			}
			byte[] frame = new byte[plist.Length + 4];
			BitConverter.GetBytes(MobileDeviceNative.Htonl(plist.Length)).CopyTo(frame, 0);
			plist.CopyTo(frame, 4);
			return SendAll(frame);
		}

		private unsafe bool SendAll(byte[] data)
		{
			int sent = 0;
			fixed (byte* bytes = data)
			{
				while (sent < data.Length)
				{
					int count = MobileDeviceNative.Send(serviceSocket, bytes + sent, data.Length - sent, SocketFlags.None);
					if (count <= 0)
					{
						return false;
					}
					sent += count;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads exactly buffer.Length bytes; false when the connection broke first.
		/// </summary>
		protected bool ReceiveAll(byte[] buffer)
		{
			int done = 0;
			while (done < buffer.Length)
			{
				byte[] part = new byte[buffer.Length - done];
				int count = serviceSocket == IntPtr.Zero ? 0 : MobileDeviceNative.Recv(serviceSocket, part, part.Length, SocketFlags.None);
				if (count <= 0)
				{
					return false;
				}
				Array.Copy(part, 0, buffer, done, count);
				done += count;
			}
			return true;
		}

		/// <summary>
		/// The next message as a managed property list, or null when the connection broke.
		/// </summary>
		protected object ReceiveMessage()
		{
			byte[] header = new byte[4];
			if (!ReceiveAll(header))
			{
				return null;
			}
			byte[] plist = new byte[MobileDeviceNative.Ntohl(BitConverter.ToUInt32(header, 0))];
			return ReceiveAll(plist) ? CFConverter.ManagedPropertyListFromXMLData(plist) : null;
		}

		protected object Recevice()
		{
			return ReceiveMessage();
		}
	}
}
