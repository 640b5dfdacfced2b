/*
 * Declares the operations of a device file system: copying to and from the computer, in overloads
 * that add a progress callback, a completion callback or a file list; creating, deleting and
 * renaming entries; reading a file as a Stream or MemoryStream; existence, size and type queries;
 * directory listings; and SHA-1 digests. Only signatures are declared, so how paths relate to
 * RootDirectory is up to each implementation.
 */
using System.Collections.Generic;
using System.IO;

namespace MileLia
{
	/// <summary>
	/// A file system of the device, as the device classes hand it out.
	/// </summary>
	public interface IDeviceFileSystem
	{
		string RootDirectory { get; }

		bool IsConnected { get; }

		bool CopyToPhone(string sourceOnComputer, string destinationOniPhone);

		/// <summary>
		/// The file list is passed by ref, so an implementation may fill it or replace it with
		/// another list that the caller then sees.
		/// </summary>
		bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, ref List<string> FileList);

		/// <summary>
		/// DataTransferDelegate reports total, done, speed and path, and takes cancel by ref, so a
		/// value the callback sets in cancel reaches the implementation.
		/// </summary>
		bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, DataTransferDelegate progressCallback);

		bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback);

		bool CopyToPhone(string sourceOnComputer, string destinationOnPhone, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, ref List<string> fileList);

		bool CreateDirectory(string path);

		bool DeleteDirectory(string path);

		bool DeleteDirectory(string path, bool recursive);

		bool DeleteFile(string path);

		bool DownFromPhone(string sourceOniPhone, string destinationOnComputer);

		bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, ref List<string> FileList);

		bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback);

		bool DownFromPhone(string sourceOnPhone, string destinationOnComputer, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, ref List<string> FileList);

		Stream OpenFile(string pathOnDevice);

		MemoryStream GetFileContentsInMemoryStream(string pathOnDevice);

		bool Exists(string path);

		long FileSize(string path);

		long GetTotalSize(List<string> paths);

		iPhoneFileInfo GetFileInfo(string path);

		List<iPhoneFileInfo> GetFileInfos(string path);

		string[] GetDirectories(string path);

		string[] GetFiles(string path);

		string[] GetFiles(string path, bool bIncludeDirs);

		bool HasDirectories(string path, params string[] filters);

		bool IsDirectory(string path);

		bool Rename(string srcPath, string dstPath);

		byte[] GetFileSHA1(string path);

		byte[] GetFileSHA1WithRange(string path, long endPosition);
	}
}
