using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using MileLia.CFLib;
using MileLia.EventHandler;
using Xunit;

namespace MileLia.Tests
{
	/// <summary>
	/// App jobs through iPhoneDevice and InstallationProxyCore against the device stand-in, with IPA
	/// files the tests build.
	/// </summary>
	[Collection("device")]
	public class AppTests
	{
		/// <summary>
		/// Builds a minimal IPA in the temp folder: an Info.plist with the given bundle id and
		/// minimum OS, plus a four-byte executable. The GUID suffix gives every call its own file,
		/// so no test ever reads another's leftover package.
		/// </summary>
		internal static string Ipa(string bundleId, string minimumOS = "7.0")
		{
			string path = Path.Combine(Path.GetTempPath(), bundleId + "-" + Guid.NewGuid().ToString("N") + ".ipa");
			// Disposing the zip stream writes the archive's central directory. The path is
			// returned only after that, so readers always get a complete zip.
			using (var zip = new ZipOutputStream(File.Create(path)))
			{
				byte[] plist = CFConverter.GetXMLFormatPropertyListBytes(new Dictionary<object, object>
				{
					{ "CFBundleIdentifier", bundleId },
					{ "CFBundleDisplayName", "Demo" },
					{ "CFBundleShortVersionString", "1.2" },
					{ "CFBundleVersion", "12" },
					{ "MinimumOSVersion", minimumOS }
				});
				zip.PutNextEntry(new ZipEntry("Payload/Demo.app/Info.plist"));
				zip.Write(plist, 0, plist.Length);
				zip.PutNextEntry(new ZipEntry("Payload/Demo.app/Demo"));
				zip.Write(new byte[] { 0xCF, 0xFA, 0xED, 0xFE }, 0, 4);
			}
			return path;
		}

		private static bool Installed(string bundleId)
		{
			// Matches the text of the state folder's apps.plist, where an installed app is a key
			// named by its exact bundle id.
			return DeviceHarness.StateFile("apps.plist").Contains("<key>" + bundleId + "</key>");
		}

		[Fact]
		public void ListsInstalledApps()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			// Assert.Equal compares sequences in order, so the user apps must come back in this
			// order. The template holds two user apps and four apps in all.
			Assert.Equal(new object[] { "com.example.notes", "com.example.weather" }, device.InstalledApplications(ApplicationType.User).Keys);
			Assert.Equal(4, device.InstalledApplications(ApplicationType.Any).Count);
			var info = (Dictionary<object, object>)device.InstallationProxyCore.GetInstalledAppAllInfos(ApplicationType.System)["com.apple.mobilesafari"];
			Assert.Equal("8.0", info["CFBundleShortVersionString"]);
		}

		[Fact]
		public void InstallsByEachRoute()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			int steps = 0;
			// Every route answers 0 on success. steps counts progress callbacks, which must fire
			// at least once.
			Assert.Equal(0, device.InstallApplication(Ipa("com.test.install"), (s, e) => steps++, out _));
			Assert.True(steps > 0);
			Assert.True(Installed("com.test.install"));
			Assert.Equal(0, device.InstallAppInUnzipModeWithiTunesInterface(Ipa("com.test.itunes"), null, out _));
			Assert.True(Installed("com.test.itunes"));
			var percents = new List<int>();
			// InstallIPA's progress must reach 100 percent.
			Assert.Equal(0, device.InstallationProxyCore.InstallIPA(Ipa("com.test.proxy"), e => percents.Add(e.Percentage), out _));
			Assert.Contains(100, percents);
			Assert.Contains("com.test.proxy", device.InstalledApplications(ApplicationType.User).Keys);
			// The package checks read Info.plist by a name the hidden table holds, so the checking
			// routes stop before installing and the unzipping route cannot make its folders.
			Assert.Equal(1, device.InstallAppInZipMode(Ipa("com.test.zip"), null, out _));
			// The same cause gives 1 on the zip route and -1 on the unzip route. The next assert
			// checks that neither left an app behind.
			Assert.Equal(-1, device.InstallAppInUnzipMode(Ipa("com.test.unzip"), null, out _));
			Assert.False(Installed("com.test.zip") || Installed("com.test.unzip"));
		}

		[Fact]
		public void NewAppGetsAWritableContainer()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			// A just-installed app must get a container the vend folder manager can open. An empty
			// error string means success.
			Assert.Equal(0, device.InstallationProxyCore.InstallIPA(Ipa("com.test.container"), null, out _));
			var container = device.VendFolderManager.CreateAppVendFolder("com.test.container", out string error);
			Assert.Equal(string.Empty, error);
			string local = Path.GetTempFileName();
			File.WriteAllText(local, "saved");
			Assert.True(container.CopyToPhone(local, "/Documents/saved.txt"));
			// Container files land in the state folder under containers/<bundle id>.
			Assert.Equal("saved", File.ReadAllText(Path.Combine(DeviceHarness.StateDir, "containers/com.test.container/Documents/saved.txt")));
		}

		[Fact]
		public void UninstallsUserAppsOnly()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			Assert.Equal(0, device.UninstallApplication("com.example.weather"));
			Assert.False(Installed("com.example.weather"));
			// A system app and an unknown id both answer -1 and leave apps.plist untouched.
			Assert.Equal(-1, device.UninstallApplication("com.apple.mobilesafari"));
			Assert.Equal(-1, device.UninstallApplication("com.example.unknown"));
			Assert.True(Installed("com.apple.mobilesafari"));
			// A progress subscriber that fails stops the uninstall, which then reports failure.
			EventHandler<AppOperationProgressEventArgs> failing = (s, e) => throw new InvalidOperationException("a failing subscriber");
			device.InstallationProxyCore.AppOperationProgress += failing;
			Assert.False(device.InstallationProxyCore.UnistallApp("com.example.notes"));
			// The failing handler is taken off again so later calls on this proxy report progress
			// normally.
			device.InstallationProxyCore.AppOperationProgress -= failing;
			Assert.True(Installed("com.example.notes"));
		}

		[Fact]
		public void ArchivesListsAndRemovesArchives()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			var proxy = device.InstallationProxyCore;
			// ArchiveMode.All keeps the app's data, so the archive must hold
			// Container/Documents/notes.txt.
			Assert.True(proxy.ArchiveApplication("com.example.notes", ArchiveMode.All));
			string archive = Path.Combine(DeviceHarness.StateDir, "root/private/var/mobile/Media/PublicStaging/com.example.notes.zip");
			using (var zip = new ZipFile(archive))
			{
				Assert.NotNull(zip.GetEntry("Container/Documents/notes.txt"));
			}
			Assert.Equal(new object[] { "com.example.notes" }, proxy.ArchivedAppInfos.Keys);
			Assert.Equal("Notes Example", ((Dictionary<object, object>)proxy.LookupApplicationArchives()["com.example.notes"])["CFBundleDisplayName"]);
			// Archiving again over an existing archive, in the other mode, must also succeed.
			Assert.True(proxy.ArchiveApplication("com.example.notes", ArchiveMode.ApplicationOnly));
			Assert.True(proxy.RemoveArchive("com.example.notes"));
			Assert.False(File.Exists(archive));
			Assert.Empty(proxy.LookupApplicationArchives());
			Assert.False(proxy.ArchiveApplication("com.example.unknown", ArchiveMode.All));
		}

		[Fact]
		public void CompatibilityCheckRefusesTooNewPackages()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			// The device runs 8.1.2, so a minimum of 9.0 is refused with this code and a message
			// naming 9.0. A minimum of 8.0 passes.
			Assert.Equal(-402653124, device.InstallationProxyCore.CheckIpaCompatibility(new Dictionary<object, object> { { "MinimumOSVersion", "9.0" } }, out string message));
			Assert.Contains("9.0", message);
			Assert.Equal(0, device.InstallationProxyCore.CheckIpaCompatibility(new Dictionary<object, object> { { "MinimumOSVersion", "8.0" } }, out _));
		}

		[Fact]
		public void DeviceErrorsComeBackByName()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			// A device error comes back as the enum's value, with the enum's name in the out
			// string.
			Assert.Equal((int)IPAOperationErrorType.DeviceOSVersionTooLow, device.InstallationProxyCore.InstallIPA(Ipa("com.test.new", "9.0"), null, out string error));
			Assert.Equal("DeviceOSVersionTooLow", error);
			string notAnApp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ipa");
			using (var zip = new ZipOutputStream(File.Create(notAnApp)))
			{
				zip.PutNextEntry(new ZipEntry("readme.txt"));
				// 11 is the byte length of "no app here". A package with no Payload app fails
				// inspection.
				zip.Write(Encoding.ASCII.GetBytes("no app here"), 0, 11);
			}
			Assert.Equal((int)IPAOperationErrorType.PackageInspectionFailed, device.InstallationProxyCore.InstallIPA(notAnApp, null, out error));
			Assert.False(Installed("com.test.new"));
		}

		[Fact]
		public void PackageChecksWithoutADevice()
		{
			// These checks look for entry names the hidden table holds: with its placeholders they
			// find none.
			string ipa = Ipa("com.test.offline");
			Assert.Null(IPAPackageHelper.GetIPAInfo(ipa).PlistInfo);
			Assert.False(IPAPackageHelper.CheckPackageCopyRight(ipa));
			Assert.Equal(0, IPAPackageHelper.CheckAppPackageRight(ipa));
			Assert.False(IPAPackageHelper.HasPayloadDirectory(ipa));
			string bad = Path.GetTempFileName();
			File.WriteAllText(bad, "not a zip");
			// A file that is not a zip throws, rather than answering false.
			Assert.ThrowsAny<Exception>(() => IPAPackageHelper.CheckPackageCopyRight(bad));
		}
	}
}
