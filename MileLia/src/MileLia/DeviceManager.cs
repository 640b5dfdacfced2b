using System;
using System.IO;
using System.Runtime.InteropServices;
using MileLia.CFLib;
using MileLia.EventHandler;
using MobileDeviceInterop;

namespace MileLia
{
	/// <summary>
	/// Finds the device: on first use it subscribes to the native device and recovery-mode
	/// notifications, keeps the device that came as CurrentDevice and tells StatusChanged of each
	/// arrival and departure.
	/// </summary>
	public class DeviceManager
	{
		/// <summary>
		/// The native function that turns sync metadata into the device's database buffer; 0 is
		/// success.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int PrepareSyncData(int dataClass, IntPtr plist, int length, ref IntPtr outBuffer, ref int outLength);

		private const string SyncDataLibrary = "iTunesMobileDevice.dll";

		private const string SyncDataFunction = "PrepareSyncData";

		private static readonly object instanceLock = new object();

		private static DeviceManager instance;

		public static string MireLixTempPath = Path.Combine(Path.GetTempPath(), "MireLix");

		public static string SolreFenPath = Path.Combine(MireLixTempPath, "SolreFen");

		public static string CalleViaPath = Path.Combine(MireLixTempPath, "CalleVia");

		// The native side keeps these callbacks, so they live as long as the manager.
		private readonly DeviceNotificationCallback deviceCallback;

		private readonly NotificationHandle recoveryConnected;

		private readonly NotificationHandle recoveryDisconnected;

		private IntPtr notification;

		public event iPhoneConnectEventHandler StatusChanged;

		public static DeviceManager Instance
		{
			get
			{
				if (instance == null)
				{
					bool created = false;
					lock (instanceLock)
					{
						if (instance == null)
						{
							instance = new DeviceManager();
							created = true;
						}
					}
					// Subscribing calls back for a device already there, which reads Instance.
					if (created)
					{
						instance.Subscribe();
					}
				}
				return instance;
			}
		}

		public iDeviceInfo CurrentDevice { get; private set; }

		public ConnectMode CurrentConnMode { get; private set; }

		/// <summary>
		/// The installed iTunes version, null when there is none.
		/// </summary>
		public Version iTunesVersionInfo { get; private set; }

		public iTunesVersionType ITunesType { get; private set; }

		internal PrepareSyncData FnPrepareSyncData { get; private set; }

		private DeviceManager()
		{
			Directory.CreateDirectory(MireLixTempPath);
			Version version;
			iTunesVersionInfo = Version.TryParse(iPhoneFramewave.iTunesVersion, out version) ? version : null;
			ITunesType = iTunesVersionInfo != null && iTunesVersionInfo >= new Version(11, 2) ? iTunesVersionType.iTunes112 : iTunesVersionType.iTunesOld;
			CurrentConnMode = ConnectMode.None;
			deviceCallback = OnDeviceNotification;
			recoveryConnected = OnRecoveryConnected;
			recoveryDisconnected = OnRecoveryDisconnected;
		}

		private void Subscribe()
		{
			MobileDeviceNative.AMDeviceNotificationSubscribe(deviceCallback, 0, 0, IntPtr.Zero, ref notification);
			MobileDeviceNative.AMRestoreRegisterForDeviceNotifications(null, recoveryConnected, null, recoveryDisconnected, 0, IntPtr.Zero);
		}

		/// <summary>
		/// Resolves the native sync-data function once; false when it cannot be had.
		/// </summary>
		internal bool EnsureNativeFunctionLoaded()
		{
			if (FnPrepareSyncData == null)
			{
				IntPtr library = CFConverter.LoadLibrary(SyncDataLibrary);
				IntPtr function = library == IntPtr.Zero ? IntPtr.Zero : CFConverter.GetProcAddress(library, SyncDataFunction);
				if (function != IntPtr.Zero)
				{
					FnPrepareSyncData = (PrepareSyncData)Marshal.GetDelegateForFunctionPointer(function, typeof(PrepareSyncData));
				}
			}
			return FnPrepareSyncData != null;
		}

		private void OnDeviceNotification(ref AMDeviceNotificationCallbackInfo info)
		{
			if (info.msg == ConnectNotificationMessage.Connected)
			{
				iPhoneDevice device = new iPhoneDevice(info.device);
				device.ConnectToPhone();
				Arrive(device, device.ConnectMode);
			}
			else if (info.msg == ConnectNotificationMessage.Disconnected && CurrentDevice is iPhoneDevice && ((iPhoneDevice)CurrentDevice).GetNativeHandle() == info.device)
			{
				Leave();
			}
		}

		private void OnRecoveryConnected(IntPtr device)
		{
			iPhoneRecovery recovery = new iPhoneRecovery(device);
			recovery.ConnectToPhone();
			Arrive(recovery, ConnectMode.Recovery);
		}

		private void OnRecoveryDisconnected(IntPtr device)
		{
			if (CurrentDevice is iPhoneRecovery)
			{
				Leave();
			}
		}

		private void Arrive(iDeviceInfo device, ConnectMode mode)
		{
			CurrentDevice = device;
			CurrentConnMode = mode;
			RaiseStatusChanged(ConnectNotificationMessage.Connected);
		}

		/// <summary>
		/// Tells of the departure while CurrentDevice is still the leaving device, then lets it go.
		/// </summary>
		private void Leave()
		{
			RaiseStatusChanged(ConnectNotificationMessage.Disconnected);
			iDeviceInfo device = CurrentDevice;
			CurrentDevice = null;
			CurrentConnMode = ConnectMode.None;
			device.DisconnectFromPhone();
			device.Dispose();
		}

		private void RaiseStatusChanged(ConnectNotificationMessage message)
		{
			iPhoneConnectEventHandler handler = StatusChanged;
			if (handler != null)
			{
				handler(this, new NotificationMessage(CurrentConnMode, message));
			}
		}
	}
}
