/*
 * Drives SpringBoard, notification, sync-lock, disk-usage, media, photo and file-relay calls
 * against a device built by DeviceHarness.Fresh, then checks the results in the files under
 * DeviceHarness.StateDir. Fresh can take an action on that directory, which OldVersion and the
 * disk-usage test use to change the device's files. The class belongs to the device collection, so
 * xUnit does not run its tests in parallel with the other tests of that collection. Notification
 * callbacks arrive on another thread, so those tests lock the shared list and wait on signals with
 * time limits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using DeviceIo;
using ICSharpCode.SharpZipLib.Zip;
using MileLia.CFLib;
using MileLia.EventHandler;
using MileLia.Media;
using Xunit;

namespace MileLia.Tests
{
	/// <summary>
	/// SpringBoard, notifications, the sync lock, disk usage, media and photo sync and file relay
	/// against the device stand-in.
	/// </summary>
	[Collection("device")]
	public class ServiceTests
	{
		/// <summary>
		/// Appends path to the media root as a plain string, so path must begin with a slash:
		/// "/DCIM/x" becomes StateDir/root/private/var/mobile/Media/DCIM/x.
		/// </summary>
		private static string Media(string path)
		{
			return Path.Combine(DeviceHarness.StateDir, "root/private/var/mobile/Media" + path);
		}

		// iOS 4.3.5: below 5, where the sync lock is taken and the media sync refuses.
		private static readonly Action<string> OldVersion = DeviceHarness.Replace("lockdown.plist", "<string>8.1.2</string>", "<string>4.3.5</string>");

		[Fact]
		public void SpringBoardIconsWallpaperOrientationAndIconState()
		{
			var springBoard = ((iPhoneDevice)DeviceHarness.Fresh()).SpringBoardClient;
			using (Image icon = springBoard.GetIconPNGData("com.example.notes"))
			{
				Assert.Equal(new Size(4, 4), icon.Size);
			}
			// An unknown bundle id gives null rather than an empty image.
			Assert.Null(springBoard.GetIconPNGData("com.example.unknown"));
			using (Image wallpaper = springBoard.GetHomeScreenWallpaperPNGData())
			{
				Assert.Equal(new Size(8, 16), wallpaper.Size);
			}
			Assert.Equal(InterfaceOrientation.LandScape, springBoard.GetInterfaceOrientation());
			Assert.Equal(ScreenOrientation.LeftLandScape, springBoard.GetScreenOrientation());
			Assert.True(springBoard.SetIconState(new object[] { new object[] { "com.example.notes", "com.apple.mobilesafari" } }));
			// The icon state file is read only after a short pause, which gives the device side
			// time to write it.
			Thread.Sleep(200);
			Assert.Contains("com.example.notes", File.ReadAllText(Path.Combine(DeviceHarness.StateDir, "iconstate.plist")));
		}

		[Fact]
		public void NotificationsAreObservedAndPosted()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			var seen = new List<NotificationMessageType>();
			var arrived = new AutoResetEvent(false);
			// Records each call under a lock, since callbacks come from another thread, then
			// signals arrived for the waiting test.
			NotificationCallBack callback = type =>
			{
				lock (seen)
				{
					seen.Add(type);
				}
				arrived.Set();
			};
			Assert.True(device.NotificationProxyCore.ObserveNotification(NotificationMessageType.AppInstalled, callback));
			Assert.True(device.NotificationProxyCore.ObserveNotification(NotificationMessageType.AppUnInstalled, callback));
			// Installing an IPA is what raises the AppInstalled notification here; no payload is
			// posted for it.
			Assert.Equal(0, device.InstallationProxyCore.InstallIPA(AppTests.Ipa("com.test.notified"), null, out _));
			Assert.True(arrived.WaitOne(5000));
			// Nothing observes this name, so it must add nothing to seen; the exact list checked
			// below proves that.
			Assert.True(device.NotificationProxyCore.SendPayload("com.example.not-observed"));
			Assert.True(device.NotificationProxyCore.SendPayload("com.apple.mobile.application_uninstalled"));
			Assert.True(arrived.WaitOne(5000));
			lock (seen)
			{
				Assert.Equal(new[] { NotificationMessageType.AppInstalled, NotificationMessageType.AppUnInstalled }, seen.ToArray());
				seen.Clear();
			}
			// Both types share the data_sync name, and each is called.
			Assert.True(device.NotificationProxyCore.ObserveNotification(NotificationMessageType.DeviceNameChanged, callback));
			Assert.True(device.NotificationProxyCore.ObserveNotification(NotificationMessageType.TimeZoneChanged, callback));
			Assert.True(device.NotificationProxyCore.SendPayload("com.apple.mobile.data_sync.domain-changed"));
			// One post fires two callbacks, and an AutoResetEvent set twice can release only a
			// single wait, so the test polls the count instead.
			Assert.True(SpinWait.SpinUntil(() => { lock (seen) return seen.Count == 2; }, 5000));
			lock (seen)
			{
				Assert.Equal(new[] { NotificationMessageType.DeviceNameChanged, NotificationMessageType.TimeZoneChanged }, seen.ToArray());
				seen.Clear();
			}
			// A callback that subscribes another while it is called, or one that throws, keeps the
			// other callbacks and the later notifications coming.
			NotificationCallBack subscribing = type => device.NotificationProxyCore.ObserveNotification(type, t => seen.GetHashCode());
			NotificationCallBack throwing = type => throw new InvalidOperationException("a failing subscriber");
			Assert.True(device.NotificationProxyCore.ObserveNotification(NotificationMessageType.LanguageChanged, subscribing));
			Assert.True(device.NotificationProxyCore.ObserveNotification(NotificationMessageType.LanguageChanged, callback));
			Assert.True(device.NotificationProxyCore.ObserveNotification(NotificationMessageType.ATCIdle, throwing));
			// Clears a signal that may be left over from the two data_sync callbacks, so the next
			// wait is for the language change.
			arrived.Reset();
			Assert.True(device.NotificationProxyCore.SendPayload("com.apple.language.changed"));
			Assert.True(arrived.WaitOne(5000));
			Assert.True(device.NotificationProxyCore.SendPayload("com.apple.atc.idle"));
			Assert.True(device.NotificationProxyCore.SendPayload("com.apple.mobile.application_uninstalled"));
			// This signal comes from the uninstall post, which shows that dispatch went on after
			// the ATCIdle callback threw.
			Assert.True(arrived.WaitOne(5000));
			lock (seen)
			{
				// The throwing ATCIdle callback and the observer added during dispatch record
				// nothing, so only these two entries appear.
				Assert.Equal(new[] { NotificationMessageType.LanguageChanged, NotificationMessageType.AppUnInstalled }, seen.ToArray());
			}
		}

		[Fact]
		public void SyncLockIsHeldAndReleased()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh(OldVersion);
			Assert.True(device.StartSync());
			// A second opening of the lock file cannot get ready while StartSync holds the lock,
			// and can once StopSync releases it.
			using (var other = DeviceFileStream.OpenReadWrite(device.MediaFileSystem, "/com.apple.itunes.lock_sync"))
			{
				Assert.False(other.WaitUntilReady());
				device.StopSync();
				Assert.True(other.WaitUntilReady());
			}
			// Releasing the lock leaves the lock file on the device.
			Assert.True(File.Exists(Media("/com.apple.itunes.lock_sync")));
		}

		[Fact]
		public void DiskUsageFromTheDevice()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh(dir =>
			{
				string music = Path.Combine(dir, "root/private/var/mobile/Media/iTunes_Control/Music/F01");
				Directory.CreateDirectory(music);
				File.WriteAllBytes(Path.Combine(music, "song.mp3"), new byte[5000]);
				File.WriteAllBytes(Path.Combine(music, "clip.mp4"), new byte[9000]);
			});
			// Each file counts in whole 4096-byte blocks.
			string text = device.DiskUsage;
			// Worked through: 5000 bytes need two blocks, 8192, and 9000 bytes need three, 12288;
			// the photo line is one block, 4096.
			foreach (string line in new[] { "总容量:    56000000000", "音频:           8192", "视频:          12288", "照片:           4096", "其他:    11499975424" })
			{
				Assert.Contains(line, text);
			}
			var usage = device.GetBackupClient().QueryDiskUsage();
			var cameraRoll = (Dictionary<object, object>)((Dictionary<object, object>)usage["Video"])["CameraRoll"];
			// The backup client's figure is the image's exact byte length, not rounded up to
			// blocks.
			Assert.Equal(new FileInfo(Media("/DCIM/100APPLE/IMG_0001.JPG")).Length, Convert.ToInt64(cameraRoll["TotalDataCapacity"]));
		}

		[Fact]
		public void MediaAndRingtoneSyncTransferWhatTheDeviceLacks()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			string song = Path.GetTempFileName();
			File.WriteAllText(song, "a song");
			var statuses = new List<SyncStatus>();
			bool syncingSeen = false;
			var media = device.MediaManager;
			media.SyncProgress += (s, e) =>
			{
				statuses.Add(e.Status);
				// Records whether IsSyncing was true during any progress event; it must be false
				// again once SyncData returns.
				syncingSeen |= media.IsSyncing;
			};
			var metadata = new Dictionary<object, object> { { "Sync Generation", 0 }, { "Tracks", new object[] { new Dictionary<object, object> { { "AssetID", "A1" }, { "Title", "Song" } } } } };
			// The metadata track and the asset share the AssetID A1, and the copied file lands
			// under that id in Downloads.
			Assert.Equal(SyncResult.Success, media.SyncData(AssetType.Media, metadata, new List<MediaAsset> { new MediaAsset { AssetID = "A1", LocalPath = song } }));
			Assert.Equal("a song", File.ReadAllText(Media("/Media/Downloads/A1")));
			Assert.True(File.Exists(Media("/Media/Sync_0000000001.plist")));
			Assert.StartsWith("SyncData DataClass=1", File.ReadAllText(Media("/iTunes_Control/Sync/Media/Sync_0000000001.cbk")));
			Assert.Contains(SyncStatus.TransferringFiles, statuses);
			Assert.True(syncingSeen);
			Assert.False(media.IsSyncing);
			Assert.Equal("", media.GetOccupyAtcProcessNames());
			var ringtone = new Dictionary<object, object> { { "Ringtones", new object[] { new Dictionary<object, object> { { "AssetID", "R1" } } } } };
			// SyncRingtone takes AssetManifest items rather than MediaAsset, and writes under
			// Media/Ringtones with its own numbered plist.
			Assert.Equal(SyncResult.Success, media.SyncRingtone(ringtone, new List<AssetManifest> { new AssetManifest { AssetID = "R1", LocalPath = song } }));
			Assert.True(File.Exists(Media("/Media/Ringtones/R1")));
			Assert.True(File.Exists(Media("/Media/Ringtones/Sync_0000000001.plist")));
			// The ringtone sync, with the same anchor, leaves the media class's converted file alone.
			Assert.StartsWith("SyncData DataClass=1", File.ReadAllText(Media("/iTunes_Control/Sync/Media/Sync_0000000001.cbk")));
		}

		[Fact]
		public void PhotoAndVideoSync()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			string photo = Path.GetTempFileName();
			File.WriteAllText(photo, "a photo");
			var manifest = new AssetManifest { AssetID = "P1", LocalPath = photo };
			var metadata = new Dictionary<object, object> { { "Photos", new object[] { new Dictionary<object, object> { { "AssetID", "P1" } } } } };
			// SyncPhoto copies the file to PhotoData/Sync and writes the device path back into the
			// manifest object passed in.
			Assert.Equal(SyncResult.Success, device.PhotoManager.SyncPhoto(metadata, new List<AssetManifest> { manifest }));
			Assert.Equal("a photo", File.ReadAllText(Media("/PhotoData/Sync/P1")));
			Assert.Equal("Media/DCIM/999APPLE/P1.PNG", manifest.AssetPath);
			var video = new AssetManifest { AssetID = "V1", LocalPath = photo };
			// The video sync reads its items from the same Photos key, here replaced with the V1
			// entry.
			metadata["Photos"] = new object[] { new Dictionary<object, object> { { "AssetID", "V1" } } };
			Assert.Equal(SyncResult.Success, device.PhotoManager.SyncVideo(metadata, new List<AssetManifest> { video }));
			Assert.Equal("Media/Recordings/V1.MOV", video.AssetPath);
		}

		[Fact]
		public void FailedTransfersAndOldDevicesFailTheSync()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			var statuses = new List<SyncStatus>();
			device.MediaManager.SyncProgress += (s, e) => statuses.Add(e.Status);
			var metadata = new Dictionary<object, object> { { "Tracks", new object[] { new Dictionary<object, object> { { "AssetID", "GONE" } } } } };
			var missing = new MediaAsset { AssetID = "GONE", LocalPath = "/nonexistent/song.mp3" };
			Assert.Equal(SyncResult.Failed, device.MediaManager.SyncData(AssetType.Media, metadata, new List<MediaAsset> { missing }));
			// A local file that does not exist fails the whole sync and raises a FileError status.
			Assert.Contains(SyncStatus.FileError, statuses);
			// Cancelled while a file is sent: that transfer stops and the sync fails.
			string big = Path.GetTempFileName();
			// At 32 MiB the transfer lasts long enough for the cancel request from a progress
			// event to stop it.
			File.WriteAllBytes(big, new byte[32 * 1024 * 1024]);
			// Added beside the first handler, which still records; this one asks to cancel as soon
			// as a transfer starts.
			device.MediaManager.SyncProgress += (s, e) => e.CancelSync |= e.Status == SyncStatus.TransferringFiles;
			metadata["Tracks"] = new object[] { new Dictionary<object, object> { { "AssetID", "BIG" } } };
			Assert.Equal(SyncResult.Failed, device.MediaManager.SyncData(AssetType.Media, metadata, new List<MediaAsset> { new MediaAsset { AssetID = "BIG", LocalPath = big } }));
			// The cancelled transfer leaves no partial file on the device.
			Assert.False(File.Exists(Media("/Media/Downloads/BIG")));

			var old = (iPhoneDevice)DeviceHarness.Fresh(OldVersion);
			// On the older version the media sync throws instead of returning Failed.
			Assert.Throws<InvalidOperationException>(() => old.MediaManager.SyncData(AssetType.Media, metadata, null));
		}

		[Fact]
		public void FileRelayArchiveHoldsTheSources()
		{
			var device = (iPhoneDevice)DeviceHarness.Fresh();
			string archive = Path.GetTempFileName();
			// Zero means success; the archive is written over the empty temp file.
			Assert.Equal(0, device.DownloadFileRelayArchive(RelayType.CrashReporter, archive));
			using (var zip = new ZipFile(archive))
			{
				Assert.NotNull(zip.GetEntry("private/var/mobile/Library/Logs/CrashReporter/NotesExample_2015-03-02.crash"));
			}
		}
	}
}
