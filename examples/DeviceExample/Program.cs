// Waits through DeviceManager for the device, prints its identity, the root of its media folder and
// its installed apps.
using System;
using System.Collections.Generic;
using System.Threading;
using MileLia;

internal static class Program
{
	private static int Main()
	{
		var arrived = new ManualResetEvent(false);
		// Subscribed before CurrentDevice is checked, so a device that arrives between the check
		// and the wait still sets the event.
		DeviceManager.Instance.StatusChanged += (sender, e) => arrived.Set();
		// Waits at most 10000 ms (10 s), and only when no device is present yet.
		if (DeviceManager.Instance.CurrentDevice == null && !arrived.WaitOne(10000))
		{
			Console.WriteLine("No device.");
			return 1;
		}
		// Null if the current device is of another type. The message below then shows its last
		// error.
		var device = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
		if (device == null || !device.IsConnected)
		{
			Console.WriteLine("The device is not usable: " + DeviceManager.Instance.CurrentDevice?.LastErrorStr);
			return 1;
		}
		Console.WriteLine($"Name:    {device.DeviceName}");
		Console.WriteLine($"Type:    {device.DeviceType} ({device.DeviceTypeText})");
		Console.WriteLine($"iOS:     {device.Version} ({device.BuildVersion})");
		Console.WriteLine($"Serial:  {device.SerialNumber}   IMEI: {device.IMEI}   ECID: {device.ECID}");
		Console.WriteLine($"UDID:    {device.UUID}");
		Console.WriteLine($"Battery: {device.BetteryState}");
		Console.WriteLine("Media folder:");
		foreach (iPhoneFileInfo file in device.MediaFileSystem.GetFileInfos("/"))
		{
			Console.WriteLine($"  {(file.IsDirectory ? "<dir>" : file.Size.ToString()),10}  {file.Name}");
		}
		Console.WriteLine("Installed apps:");
		foreach (KeyValuePair<object, object> app in device.InstalledApplications(ApplicationType.Any))
		{
			// Throws if a value is not a Dictionary<object, object> or lacks either key read
			// below.
			var info = (Dictionary<object, object>)app.Value;
			Console.WriteLine($"  {app.Key}  {info["ApplicationType"]}  {info["CFBundleShortVersionString"]}");
		}
		return 0;
	}
}
