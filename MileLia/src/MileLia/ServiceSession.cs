using System;
using System.Collections.Generic;
using MileLia;
using MobileDeviceInterop;

namespace DeviceSessionServices
{
	/// <summary>
	/// Vends one installed app's container over house_arrest and opens AFC on that connection.
	/// </summary>
	internal class ServiceSession : ServiceClientBase, IDisposable
	{
		private IntPtr afcHandle;

		internal ServiceSession(iPhoneDevice device) : base(device)
		{
		}

		protected override string ServiceName
		{
			get { return "com.apple.mobile.house_arrest"; }
		}

		/// <summary>
		/// Asks for the app's container; on failure error holds the device's reason.
		/// </summary>
		internal bool TryStartSession(string identifier, out string error)
		{
			error = string.Empty;
			if (!StartService())
			{
				error = "house_arrest could not be started";
				return false;
			}
			Dictionary<object, object> reply = null;
			if (SendPropertyList(new Dictionary<object, object> { { "Command", "VendContainer" }, { "Identifier", identifier } }))
			{
				reply = ReceiveMessage() as Dictionary<object, object>;
			}
			// Success needs a reply with no Error key and a Status of exactly "Complete". A reply
			// that lacks Status counts as a failure too, and the service is closed before
			// returning.
			if (reply == null || reply.ContainsKey("Error") || !"Complete".Equals(reply.ContainsKey("Status") ? reply["Status"] : null))
			{
				error = reply != null && reply.ContainsKey("Error") ? reply["Error"].ToString() : "no reply";
				CloseService();
				return false;
			}
			// AFC runs over the house_arrest socket itself, so that service connection must stay
			// open for as long as the AFC handle is in use.
			if (MobileDeviceNative.AFCConnectionOpen(ServiceSocketHandle, 0, ref afcHandle) != 0)
			{
				error = "AFC could not be opened";
				CloseService();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Holds IntPtr.Zero until TryStartSession reaches the AFC open step.
		/// </summary>
		internal IntPtr GetSessionHandle()
		{
			return afcHandle;
		}

		public void Dispose()
		{
			CloseService();
		}
	}
}
