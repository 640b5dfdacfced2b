using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DeviceIo;
using MileLia.EventHandler;
using MobileDeviceInterop;
using Xunit;

namespace MileLia.Tests
{
	/// <summary>
	/// The device's files through MediaFileSystem, RootFileSystem and app containers, compared with
	/// the files of the stand-in's state folder.
	/// </summary>
	[Collection("device")]
	public class FileSystemTests
	{
		private static string Media(string path = "")
		{
			// path is joined by string concatenation, so it must start with "/". An empty path
			// gives the media folder itself.
			return Path.Combine(DeviceHarness.StateDir, "root/private/var/mobile/Media" + path);
		}

		private static string LocalTemp(string content = null)
		{
			// Creates a file only when content is given. Otherwise the unique path serves as a new
			// folder or download target.
			string path = Path.Combine(Path.GetTempPath(), "milelia-local-" + Guid.NewGuid().ToString("N"));
			if (content != null)
			{
				File.WriteAllText(path, content);
			}
			return path;
		}

		[Fact]
		public void ListsFoldersWithFilters()
		{
			var device = DeviceHarness.Fresh();
			var fs = device.MediaFileSystem;
			// Listing order is not fixed, hence the sort. GetFiles with true also lists folders.
			Assert.Equal(new[] { "Books", "DCIM", "iTunes_Control" }, fs.GetDirectories("/").OrderBy(n => n));
			Assert.Empty(fs.GetFiles("/"));
			Assert.Equal(new[] { "book.txt" }, fs.GetFiles("/Books"));
			Assert.Equal(new[] { "Books", "DCIM", "iTunes_Control" }, fs.GetFiles("/", true).OrderBy(n => n));
			Assert.Equal(new[] { "mobile", "preferences" }, device.RootFileSystem.GetDirectories("/private/var").Where(n => n != "evasion").OrderBy(n => n));
			// Read entry by entry to the end, where the native read answers no entry.
			IntPtr session = ((FileSystemBase)fs).GetSessionHandle(), dir = IntPtr.Zero;
			Assert.Equal(0, MobileDeviceNative.OpenDirectory(session, "/Books", ref dir));
			var names = new List<string>();
			string name = null;
			// Stops on a nonzero result or a null name. The handle is closed after the loop.
			while (MobileDeviceNative.ReadDirectoryEntry(session, dir, ref name) == 0 && name != null)
			{
				names.Add(name);
			}
			MobileDeviceNative.AFCDirectoryClose(session, dir);
			Assert.Contains("book.txt", names);
		}

		[Fact]
		public void FileInfoSizeTypeTimesAndLinks()
		{
			var device = DeviceHarness.Fresh();
			var fs = device.MediaFileSystem;
			var info = fs.GetFileInfo("/Books/book.txt");
			Assert.True(info.Exist);
			Assert.Equal(new FileInfo(Media("/Books/book.txt")).Length, info.Size);
			Assert.False(info.IsDirectory);
			// Times are compared to the second ("s" format).
			Assert.Equal(File.GetLastWriteTime(Media("/Books/book.txt")).ToString("s"), info.ModifyTime.ToString("s"));
			Assert.True(fs.IsDirectory("/DCIM"));
			Assert.True(fs.Exists("/DCIM/100APPLE/IMG_0001.JPG"));
			// 58 is the byte size of the template's image.
			Assert.Equal(58, fs.FileSize("/DCIM/100APPLE/IMG_0001.JPG"));
			// The first argument is the link's target and the second is the new link.
			Assert.True(((FileSystemBase)fs).TryExecuteOperation("/DCIM", "/CameraLink", FileOpenMode.SymbolicLink));
			var link = fs.GetFileInfo("/CameraLink");
			Assert.True(link.IsLink && link.IsLinkToDir);
			Assert.Equal("/DCIM", link.LinkTarget);
			Assert.True(((FileSystemBase)fs).TryExecuteOperation("/Books/book.txt", "/Books/hard.txt", FileOpenMode.HardLink));
			Assert.Equal(File.ReadAllText(Media("/Books/book.txt")), File.ReadAllText(Media("/Books/hard.txt")));
			// Two links naming each other lead to no folder.
			Assert.True(((FileSystemBase)fs).TryExecuteOperation("/LoopB", "/LoopA", FileOpenMode.SymbolicLink));
			Assert.True(((FileSystemBase)fs).TryExecuteOperation("/LoopA", "/LoopB", FileOpenMode.SymbolicLink));
			Assert.True(fs.GetFileInfo("/LoopA").IsLink);
			Assert.False(fs.IsDirectory("/LoopA"));
		}

		[Fact]
		public void UploadsAndDownloadsFilesAndFoldersWithProgress()
		{
			var device = DeviceHarness.Fresh();
			var fs = device.MediaFileSystem;
			string local = LocalTemp("uploaded content");
			int reports = 0;
			DataTransferCompletedEventArgs completed = null;
			// cancel is passed by ref so the progress callback can stop the copy. The completion
			// callback fires once at the end.
			Assert.True(fs.CopyToPhone(local, "/Books/up.txt", (long total, long done, int speed, string path, ref bool cancel) => reports++, e => completed = e));
			Assert.Equal("uploaded content", File.ReadAllText(Media("/Books/up.txt")));
			Assert.True(reports > 0);
			Assert.True(completed.Success);

			string folder = LocalTemp();
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "A");
			Assert.True(fs.CopyToPhone(folder, "/Upload"));
			Assert.Equal("A", File.ReadAllText(Media("/Upload/sub/a.txt")));

			string down = LocalTemp();
			Assert.True(fs.DownFromPhone("/Books/book.txt", down));
			Assert.Equal(File.ReadAllText(Media("/Books/book.txt")), File.ReadAllText(down));
			string downFolder = LocalTemp();
			Assert.True(fs.DownFromPhone("/DCIM", downFolder));
			Assert.True(File.Exists(Path.Combine(downFolder, "100APPLE", "IMG_0001.JPG")));
			// Into a folder that holds a longer file of the same name: only the device's bytes remain.
			File.WriteAllText(Path.Combine(downFolder, "book.txt"), new string('z', 4096));
			Assert.True(fs.DownFromPhone("/Books/book.txt", downFolder + "\\"));
			Assert.Equal(File.ReadAllText(Media("/Books/book.txt")), File.ReadAllText(Path.Combine(downFolder, "book.txt")));
		}

		[Fact]
		public void DeletesFilesAndTreesWithEvents()
		{
			var device = DeviceHarness.Fresh();
			var fs = device.MediaFileSystem;
			var deleted = new List<string>();
			bool cancel = true;
			// The lambda captures cancel, so setting it false below changes the later deletes.
			EventHandler<iPhoneDirectoryOrFileDeletingEventArgs> deleting = (s, e) => e.Cancel = cancel;
			EventHandler<iPhoneDirectoryOrFileDeletedEventArgs> done = (s, e) => deleted.Add(e.FileName + ":" + e.Success);
			device.DirectoryOrFileDeleting += deleting;
			device.DirectoryOrFileDeleted += done;
			try
			{
				Assert.False(fs.DeleteFile("/Books/book.txt"));
				Assert.True(File.Exists(Media("/Books/book.txt")));
				cancel = false;
				Assert.True(fs.DeleteFile("/Books/book.txt"));
				Assert.False(File.Exists(Media("/Books/book.txt")));
				Assert.True(fs.DeleteDirectory("/DCIM", true));
				Assert.False(Directory.Exists(Media("/DCIM")));
				// Deleted fires for a cancelled delete too, with False. A recursive delete reports
				// each child before its folder.
				Assert.Equal(new[] { "book.txt:False", "book.txt:True", "IMG_0001.JPG:True", "100APPLE:True", "DCIM:True" }, deleted);
			}
			finally
			{
				device.DirectoryOrFileDeleting -= deleting;
				device.DirectoryOrFileDeleted -= done;
			}
		}

		[Fact]
		public void RenamesAndCreatesFolders()
		{
			var device = DeviceHarness.Fresh();
			var fs = device.MediaFileSystem;
			// Creates the missing intermediate folders.
			Assert.True(fs.CreateDirectory("/New/Deep/Folder"));
			Assert.True(Directory.Exists(Media("/New/Deep/Folder")));
			Assert.True(fs.Rename("/Books/book.txt", "/New/renamed.txt"));
			Assert.True(File.Exists(Media("/New/renamed.txt")));
			Assert.False(fs.Rename("/Books/missing.txt", "/New/x.txt"));
			// The root area sends a container path to the media area without its prefix.
			Assert.True(device.RootFileSystem.CreateDirectory("/var/container/Made"));
			Assert.True(Directory.Exists(Media("/Made")));
		}

		[Fact]
		public void RenamesPathsWhateverTheirLength()
		{
			var fs = DeviceHarness.Fresh().MediaFileSystem;
			foreach (int length in new[] { 8, 16, 24, 32, 40 })
			{
				// The name is exactly length characters: 8 gives "/rrr.txt".
				string name = "/" + new string('r', length - 5) + ".txt";
				File.WriteAllText(Media(name), "r");
				Assert.True(fs.Rename(name, "/Books/renamed" + length), name);
				Assert.True(File.Exists(Media("/Books/renamed" + length)));
			}
		}

		[Fact]
		public void RecursiveDeleteRemovesLinksButNotTheirTargets()
		{
			var fs = DeviceHarness.Fresh().MediaFileSystem;
			Assert.True(fs.CreateDirectory("/keepdir") && fs.CreateDirectory("/tree"));
			File.WriteAllText(Media("/keepdir/precious.txt"), "keep");
			// A relative target: from /tree/ln, "../keepdir" resolves to /keepdir.
			Assert.True(((FileSystemBase)fs).TryExecuteOperation("../keepdir", "/tree/ln", FileOpenMode.SymbolicLink));
			Assert.True(fs.GetFileInfo("/tree/ln").IsLinkToDir);
			Assert.True(fs.DeleteDirectory("/tree", true));
			Assert.False(Directory.Exists(Media("/tree")));
			Assert.True(File.Exists(Media("/keepdir/precious.txt")));
		}

		[Fact]
		public void Sha1OfAFileAndOfItsStart()
		{
			var fs = DeviceHarness.Fresh().MediaFileSystem;
			byte[] content = File.ReadAllBytes(Media("/Books/book.txt"));
			using (var sha1 = SHA1.Create())
			{
				Assert.Equal(sha1.ComputeHash(content), fs.GetFileSHA1("/Books/book.txt"));
				// Hashes only the first 9 bytes.
				Assert.Equal(sha1.ComputeHash(content, 0, 9), fs.GetFileSHA1WithRange("/Books/book.txt", 9));
			}
			Assert.Throws<IOException>(() => fs.GetFileSHA1("/Books/missing.txt"));
		}

		[Fact]
		public void DeviceFileStreamReadsWritesSeeks()
		{
			var fs = DeviceHarness.Fresh().MediaFileSystem;
			using (var stream = DeviceFileStream.OpenReadWrite(fs, "/Books/stream.bin"))
			{
				Assert.True(stream.CanRead && stream.CanWrite);
				stream.Write(Encoding.ASCII.GetBytes("0123456789"), 0, 10);
				// 10 bytes are written, then the read starts at 3, giving "3456". SetLength(5)
				// then truncates, leaving "01234" after dispose.
				stream.Seek(3, SeekOrigin.Begin);
				var buffer = new byte[4];
				Assert.Equal(4, stream.Read(buffer, 0, 4));
				Assert.Equal("3456", Encoding.ASCII.GetString(buffer));
				Assert.Equal(10, stream.Length);
				stream.SetLength(5);
			}
			Assert.Equal("01234", File.ReadAllText(Media("/Books/stream.bin")));
			using (var reader = new StreamReader(fs.OpenFile("/Books/book.txt")))
			{
				Assert.Equal(File.ReadAllText(Media("/Books/book.txt")), reader.ReadToEnd());
			}
		}

		[Fact]
		public void AppContainerFilesThroughVendFolders()
		{
			var device = DeviceHarness.Fresh();
			var container = device.VendFolderManager.CreateAppVendFolder("com.example.notes", out string error);
			Assert.Equal(string.Empty, error);
			Assert.Equal(new[] { "notes.txt" }, container.GetFiles("/Documents"));
			Assert.True(container.CopyToPhone(LocalTemp("more"), "/Documents/more.txt"));
			Assert.Equal("more", File.ReadAllText(Path.Combine(DeviceHarness.StateDir, "containers/com.example.notes/Documents/more.txt")));
			// An unknown bundle id gives null and the error's name.
			Assert.Null(device.VendFolderManager.CreateAppVendFolder("com.example.unknown", out error));
			Assert.Equal("InstallationLookupFailed", error);
		}

		[Fact]
		public void DeviceLanguageFromItsSettings()
		{
			var device = DeviceHarness.Fresh();
			// The culture uses an underscore, while the lproj name is the language folder's.
			Assert.Equal("zh_CN", device.CultureInfo);
			Assert.Equal("zh-Hans", device.CurrentLangLproj);
		}

		[Fact]
		public void MissingPathsDirectoriesAsFilesAndCancelledUploads()
		{
			var fs = DeviceHarness.Fresh().MediaFileSystem;
			Assert.False(fs.Exists("/Nothing/here"));
			Assert.False(fs.GetFileInfo("/Nothing/here").Exist);
			// Assert.Throws needs exactly Exception, not a subclass.
			Assert.Throws<Exception>(() => fs.GetFileInfos("/Nothing/here"));
			Assert.Throws<IOException>(() => DeviceFileStream.Open(fs, "/Books"));
			// Cancelled once part of it is on the device: the partial file is removed.
			string big = LocalTemp(new string('x', 32 * 1024 * 1024));
			// cancel is set at the first report that counts any bytes done.
			Assert.False(fs.CopyToPhone(big, "/Books/big.txt", (long total, long done, int speed, string path, ref bool cancel) => cancel = done > 0, null));
			Assert.False(File.Exists(Media("/Books/big.txt")));
		}
	}
}
