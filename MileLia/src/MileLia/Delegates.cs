using System;
using System.Runtime.InteropServices;
using MileLia.EventHandler;
using Tuning;

namespace MileLia
{
	public delegate void StoryRuningProgressHandler(object sender, StoryRuningProgressEventArgs e);

	public delegate void DataTransferDelegate(long total, long done, int speed, string path, ref bool cancel);

	public delegate void DataTransferCompletedDelegate(DataTransferCompletedEventArgs e);

	public delegate void NotificationCallBack(NotificationMessageType messageType);

	public delegate void iPhoneConnectEventHandler(object sender, NotificationMessage e);

	internal delegate object NativeResultFunc(IntPtr value);

	internal delegate void ProgressCallback(ProcessingOptions options);

	/// <summary>
	/// The device library's object, no member of it is called through this interface.
	/// </summary>
	public interface IiDeviceInfo
	{
	}

	public partial class InstallationProxyCore
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void InstallIPAProgressCallBack(AppOperationProgressEventArgs e);
	}
}

namespace MileLia.EventHandler
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void DeviceNotificationCallback(ref AMDeviceNotificationCallbackInfo callbackInfo);

	/// <summary>
	/// The record the native device notification hands its callback.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AMDeviceNotificationCallbackInfo
	{
		public IntPtr device;

		public ConnectNotificationMessage msg;
	}
}

namespace MobileDeviceInterop
{
	/// <summary>
	/// Called when a recovery-mode device comes or goes.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void NotificationHandle(IntPtr device);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void ApplicationOptions(IntPtr info, IntPtr arg);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate void TransferOptions(IntPtr info);
}
