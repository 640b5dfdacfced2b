using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using MileLia.EventHandler;
using MobileDeviceInterop;
using Xunit;

namespace MileLia.Tests
{
	/// <summary>
	/// Detection, identity, settings and recovery, through DeviceManager against the device stand-in.
	/// </summary>
	[Collection("device")]
	public class DeviceTests
	{
		[Fact]
		public void DeviceIsDetectedConnectedAndLeaves()
		{
			var device = Assert.IsType<iPhoneDevice>(DeviceHarness.Fresh());
			Assert.True(device.IsConnected);
			Assert.True(device.IsInitSuccess);
			Assert.Equal(ConnectMode.USB, DeviceManager.Instance.CurrentConnMode);
			iDeviceInfo seenLeaving = null;
			// Captures CurrentDevice while Disconnected is raised, which shows the leaving device
			// is still current during the event.
			iPhoneConnectEventHandler handler = (s, e) =>
			{
				if (e.Message == ConnectNotificationMessage.Disconnected)
				{
					seenLeaving = DeviceManager.Instance.CurrentDevice;
				}
			};
			DeviceManager.Instance.StatusChanged += handler;
			DeviceHarness.Unplug();
			DeviceManager.Instance.StatusChanged -= handler;
			Assert.Same(device, seenLeaving);
			Assert.False(device.IsConnected);
			Assert.Equal(ConnectMode.None, DeviceManager.Instance.CurrentConnMode);
		}

		[Fact]
		public void IdentityComesFromTheDevice()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			Assert.Equal("Template iPhone", device.DeviceName);
			Assert.Equal("iPhone7,2", device.DeviceType);
			Assert.Equal("iPhone 6", device.DeviceTypeText);
			// VersionNumber is major*1000 + minor*100 + patch*10: "8.1.2" gives 8120, and "10.3"
			// gives 10300.
			Assert.Equal(("8.1.2", 8120), (device.Version, device.VersionNumber));
			Assert.Equal(("F2LXK0ABCDEF", "354400061234567", 1234567890123L), (device.SerialNumber, device.IMEI, device.ECID));
			// The two addresses differ only in the last byte, so the asserted order (Wi-Fi first)
			// matters.
			Assert.Equal(("a4:d1:8c:11:22:34", "a4:d1:8c:11:22:33"), (device.WifiMac, device.BluetoothMAC));
			Assert.Equal("0123456789abcdef0123456789abcdef01234567", device.UUID);
			Assert.True(device.IsActivated);
		}

		[Fact]
		public void VersionsRegionAndSimFromTheirOwnKeys()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			Assert.Equal(("8.1.2", "12B440", "CH/A"), (device.FirmwareVersion, device.BuildVersion, device.RegionInfo));
			Assert.Equal(("89860012345678901234", true), (device.ICCID, device.IsSimInsterted));
			// Renaming the ICCID key removes it: ICCID becomes "" and no SIM is reported.
			device = (iPhoneDevice)DeviceHarness.Fresh(DeviceHarness.Replace("lockdown.plist", "IntegratedCircuitCardIdentity", "Removed"));
			Assert.Equal(("", false), (device.ICCID, device.IsSimInsterted));
		}

		[Fact]
		public void NewerModelWithTwoDigitVersionAndNoPasscodeKey()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh(dir =>
			{
				DeviceHarness.Replace("lockdown.plist", "<string>iPhone7,2</string>", "<string>iPad3,4</string>")(dir);
				DeviceHarness.Replace("lockdown.plist", "<string>8.1.2</string>", "<string>10.3</string>")(dir);
				// With the passcode key removed entirely, the device must read as not locked.
				DeviceHarness.Replace("lockdown.plist", "<key>PasswordProtected</key><false/>", "")(dir);
			});
			Assert.Equal(10300, device.VersionNumber);
			Assert.Equal(new Size(1536, 2048), device.Resolution);
			Assert.False(device.IsLockedWithPassword());
		}

		[Fact]
		public void BatteryAndDiskUsage()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			// Battery text starts with the percentage, then " %".
			Assert.StartsWith("87 %", device.BetteryState);
			var usage = device.GetCoreDiskUsage();
			Assert.Equal((64000000000L, 56000000000L, 41000000000L), (usage.TotalDiskCapacity, usage.TotalDataCapacity, usage.AmountDataAvailable));
		}

		[Fact]
		public void DeviceNameIsSetAndReadBack()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			Assert.True(device.SetDeviceName("Renamed iPhone"));
			Assert.Equal("Renamed iPhone", device.QueryDeviceValue(null, "DeviceName"));
			Assert.Contains("<string>Renamed iPhone</string>", DeviceHarness.StateFile("lockdown.plist"));
		}

		[Fact]
		public void ITunesWiFiFollowsTheInstalledITunes()
		{
			// No iTunes is installed here, so the old-iTunes rules apply.
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			// With old-iTunes rules, enabling Wi-Fi throws and the template's other host stays
			// listed. DisableiTunesWiFi(true) then drops the whole WirelessHosts entry.
			Assert.Equal(iTunesVersionType.iTunesOld, DeviceManager.Instance.ITunesType);
			Assert.Throws<InvalidOperationException>(() => device.EnableiTunesWiFi());
			Assert.Contains("OTHERHOST01", DeviceHarness.StateFile("lockdown.plist"));
			device.DisableiTunesWiFi(true);
			Assert.DoesNotContain("WirelessHosts", DeviceHarness.StateFile("lockdown.plist"));
		}

		[Fact]
		public void ActivationIsDroppedAndSetAgain()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			// Here ActivateDevice returns true and leaves the device Unactivated.
			Assert.True(device.ActivateDevice());
			Assert.False(device.IsActivated);
			Assert.Contains("<string>Unactivated</string>", DeviceHarness.StateFile("lockdown.plist"));
			// Anything but a dictionary is refused. A dictionary holding ActivationRecord sets the
			// device Activated again.
			Assert.False(device.SetActivationKey("not a record"));
			Assert.True(device.SetActivationKey(new Dictionary<object, object> { { "ActivationRecord", new byte[] { 1, 2 } } }));
			Assert.True(device.IsActivated);
			Assert.Contains("<string>Activated</string>", DeviceHarness.StateFile("lockdown.plist"));
		}

		[Fact]
		public void RecoveryModeAndBack()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			Assert.True(device.EnterRecoveryMode());
			// Recovery replaces the current device with an iPhoneRecovery object, so the wait is
			// for that type, not just any device.
			var recovery = Assert.IsType<iPhoneRecovery>(DeviceHarness.WaitFor(d => d is iPhoneRecovery));
			Assert.Equal(ConnectMode.Recovery, DeviceManager.Instance.CurrentConnMode);
			// In recovery, DeviceType is the raw product-type text, not the model id.
			Assert.Equal(("F2LXK0ABCDEF", 1234567890123L, "PRODUCT_TYPE_11658"), (recovery.SerialNumber, recovery.ECID, recovery.DeviceType));
			iPhoneFramewave.KickOutOfRecovery(recovery);
			var back = Assert.IsType<iPhoneDevice>(DeviceHarness.WaitFor(d => d is iPhoneDevice));
			Assert.True(back.IsConnected);
			// This text match relies on the state file's exact layout, with a newline and a tab
			// between key and value.
			Assert.Contains("<key>Recovery</key>\n\t<false/>", DeviceHarness.StateFile("device.plist"));
		}

		[Fact]
		public void RebootLeavesAndComesBack()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			device.Reboot();
			// A reboot brings a new device object, and the old one stays disconnected.
			DeviceHarness.WaitFor(d => d != device && d is iPhoneDevice);
			Assert.False(device.IsConnected);
		}

		[Fact]
		public void ErrorMessagesComeFromTheLibrary()
		{
			Assert.Equal("The device is locked with a passcode", MobileDeviceNative.GetErrorMessage(-402653158));
		}

		[Fact]
		public void PacketStringsRoundTripAsUtf8()
		{
			byte[] packet = MobileDeviceNative.EncodePacket("Zoë's iPhone");
			// EncodePacket adds 10 bytes to the UTF-8 length. "Zoë's iPhone" is 13 bytes (ë takes
			// two), so the packet is 23.
			Assert.Equal(Encoding.UTF8.GetByteCount("Zoë's iPhone") + 10, packet.Length);
			Assert.Equal("Zoë's iPhone", MobileDeviceNative.DecodePacketString(packet));
		}

		[Fact]
		public void PasscodeLockedDeviceNeedsTrustAndStaysUnconnected()
		{
			// A passcode-protected device stays unconnected, asks for trust, and refuses writes.
			var device = (iPhoneDevice)DeviceHarness.Fresh(DeviceHarness.Replace("device.plist", "<key>PasswordProtected</key><false/>", "<key>PasswordProtected</key><true/>"));
			Assert.False(device.IsConnected);
			Assert.True(device.ConnectNeedTrust);
			Assert.False(device.SetDeviceName("x"));
		}

		[Fact]
		public void UnactivatedDeviceRefusesServicesThatNeedActivation()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh(DeviceHarness.Replace("lockdown.plist", "<string>Activated</string>", "<string>Unactivated</string>"));
			Assert.True(device.IsConnected);
			Assert.False(device.IsActivated);
			// The device is connected but unactivated, so services that need activation do not
			// start.
			Assert.False(device.SpringBoardClient.EnsureServiceStarted());
		}

		[Fact]
		public void DisconnectDuringUseFailsCleanly()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			DeviceHarness.Unplug();
			// After the unplug, calls on the old object return failure values instead of throwing.
			Assert.False(device.SetDeviceName("gone"));
			Assert.Equal(string.Empty, device.BetteryState);
			Assert.Empty(device.InstallationProxyCore.GetAppDSIDS());
			Assert.Null(DeviceManager.Instance.CurrentDevice);
		}
	}
}
