/*
 * Reads, writes, lists and deletes files on a connected device over the native AFC connection.
 * Subclasses supply the service name used to open the socket. Connect opens that socket, opens an
 * AFC connection on it and stores the handle in fileHandle. Nearly every other member passes that
 * handle to a native call, so Connect must succeed first, and Disconnect or setting IsConnected to
 * false clears it. Copies in either direction recurse through folders and stream each file in 1
 * MiB chunks with progress and completion callbacks. Deletes raise cancellable device events, and
 * file details are read through one of two native paths chosen by DeviceManager's iTunes type.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using MileLia.CFLib;
using MileLia.EventHandler;
using DeviceIo;
using MobileDeviceInterop;
using CoreFoundationInterop;
 
namespace MileLia
{
    public abstract partial class FileSystemBase : IDeviceFileSystem
    {
        /// <summary>
        /// Passed as the encoding argument of CreateStringWithCString when the hash methods turn a
        /// UTF-8 path into a CoreFoundation string.
        /// </summary>
        const uint kCFStringEncodingUTF8 = 0x08000100;

        /// <summary>
        /// AFC connection handle filled by AFCConnectionOpen in Connect; every native file call
        /// receives it, and it is zero whenever no connection is open.
        /// </summary>
        IntPtr fileHandle;
		/// <summary>
		/// Socket filled by StartServiceSocket in Connect and handed to AFCConnectionOpen; it is
		/// closed and zeroed when connecting fails and in Disconnect.
		/// </summary>
		protected IntPtr afcSocket = IntPtr.Zero;
        /// <summary>
        /// Device that starts the service socket, reports the connect mode and raises the delete
        /// events.
        /// </summary>
        iPhoneDevice _Device;
        /// <summary>
        /// Service name passed to StartServiceSocket when Connect opens the socket.
        /// </summary>
        protected abstract string ServiceName { get; }
        public abstract string RootDirectory { get; }
		/// <summary>
		/// Connect, Reconnect and Rename read or write this field directly, while the IsConnected
		/// property takes a lock on this instance.
		/// </summary>
		bool _IsConnected = false;
		
		internal IntPtr GetSessionHandle()
		{
			return fileHandle;
		}

		/// <summary>
		/// Replaces the handle without touching the connected flag, so the caller keeps the two
		/// consistent.
		/// </summary>
		internal void SetSessionHandle(IntPtr value)
		{
			fileHandle = value;
		}

		/// <summary>
		/// Setting false also zeroes fileHandle but closes neither the connection nor the socket;
		/// Disconnect closes both before it sets false.
		/// </summary>
		public bool IsConnected
		{
			get {
				lock (this) {
					return _IsConnected;
				}
			}
			set {
				lock (this) {
					_IsConnected = value;
					if (_IsConnected == false)
						this.fileHandle = IntPtr.Zero;
				}
			}
		}

        /// <summary>
        /// Starts with both handles zero and not connected; file operations need a successful
        /// Connect first.
        /// </summary>
        internal FileSystemBase(iPhoneDevice device):base()
        {
            fileHandle = IntPtr.Zero;
            afcSocket = IntPtr.Zero;
            _Device = device;
        }

        /// <summary>
        /// Returns true when the name contains any character from Path.GetInvalidFileNameChars, so
        /// true means the name needs fixing; on Windows "a:b" gives true.
        /// </summary>
        internal static bool VerifyFileName(string name)
        {
			foreach(char c in Path.GetInvalidFileNameChars())
	            if (name.Contains(c.ToString()))
					return true;
			return false;
        }

        /// <summary>
        /// Each invalid character becomes '_', so on Windows "a:b" becomes "a_b"; an empty name is
        /// replaced by "patch_" plus the current tick count, so the result is never empty.
        /// </summary>
        internal static string ReplaceInvalidFileNameChars(string name)
        {
			foreach(char c in Path.GetInvalidFileNameChars())
			    name = name.Replace(c, '_');
			
			if(String.IsNullOrEmpty(name))
				name = "patch_" + DateTime.Now.Ticks.ToString();
			
			return name;
        }

        /// <summary>
        /// Scans backwards for the last '/', '\' or volume separator and returns the text after it,
        /// so "/var/mobile/a.txt" gives "a.txt". A path ending in a separator gives "", and a path
        /// with no separator, null or empty comes back unchanged.
        /// </summary>
        internal static string GetFileNameFromPath(string path)
        {
            if(!string.IsNullOrEmpty(path)) {
                int index = path.Length;
                while((--index)>=0) {
                    char ch= path[index];
                    if(ch == Path.AltDirectorySeparatorChar || 
                      ch == Path.DirectorySeparatorChar ||
                      ch == Path.VolumeSeparatorChar)
                        return path.Substring(index + 1, path.Length - index - 1);
                }
            }
            return path;
        }

        /// <summary>
        /// The mode is cast to int and passed as the link type to AFCLinkPath, with both paths sent
        /// as UTF-8 bytes. Any non-zero status gives false, and false is also returned when not
        /// connected.
        /// </summary>
        internal bool TryExecuteOperation(string from, string to, FileOpenMode fileOperationType)
        {
            if(!this.IsConnected)
				return false;
			int status = MobileDeviceNative.AFCLinkPath(GetSessionHandle(), (int)fileOperationType, 0, MobileDeviceNative.ToUtf8Bytes(from), MobileDeviceNative.ToUtf8Bytes(to));
            if(status != 0) {
                this.GetLastError();
				return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the text stored under "DoErrorStat" in the connection's last-error dictionary.
        /// It returns an empty string when there is no handle, no connection or no error info, and
        /// null when the value is not a string.
        /// </summary>
        internal string GetLastError()
        {
            string errorMessage = string.Empty;
            if(GetSessionHandle() != IntPtr.Zero) {
                if(this.IsConnected) {
                    IntPtr errorInfo = MobileDeviceNative.AFCConnectionCopyLastErrorInfo(GetSessionHandle());
                    if(errorInfo != IntPtr.Zero) {
                        //文件出错后，得到错误描述
                        Dictionary<object, object> dict = CFConverter.FromCFObject(errorInfo) as Dictionary<object, object>;
                        if(dict != null) {
                            if(dict.ContainsKey("DoErrorStat"))
                                errorMessage = dict["DoErrorStat"] as string;
                            //释放描述句柄
                            CoreFoundationNativeMethods.Release(errorInfo);
                        }
                    }
                }
            }
            return errorMessage;
        }

        internal virtual bool Connect()
        {
            // When already connected, nothing is reopened and the method simply returns true.
            if(!this._IsConnected) {
                IntPtr lockdowndClientHandle = IntPtr.Zero;
                // A zero return means the socket and the lockdown client handle were filled in;
                // any other return leaves the state as it was and the method returns false.
                if(_Device.StartServiceSocket(ServiceName, ref afcSocket, ref lockdowndClientHandle) == 0) {
                    int connectionResult = MobileDeviceNative.AFCConnectionOpen(afcSocket, 0, ref fileHandle);
                    // The secure context is attached only in DevicesConnectionMode. If that step
                    // fails, connectionResult is non-zero and the opened connection and the
                    // socket are closed below.
                    if(connectionResult == 0 && _Device.ConnectMode == AFC2ConnectMode.DevicesConnectionMode) {
                        IntPtr serviceSocketHandle = IntPtr.Zero;
                        serviceSocketHandle = MobileDeviceNative.AMDServiceConnectionGetSecureIOContext(
                                                                       lockdowndClientHandle);
                        connectionResult = MobileDeviceNative.AFCConnectionSetSecureContext(fileHandle, serviceSocketHandle);
                    }
                    if(connectionResult == 0) {
                        // Only here does the connection count as open, after both the open and any
                        // secure-context step returned 0.
                        this._IsConnected = true;
                    } else {
						// Failure cleanup zeroes both handles, so a later Connect starts again
						// from a clean state.
						if(this.fileHandle != IntPtr.Zero) {
							MobileDeviceNative.AFCConnectionClose(this.fileHandle);
							this.fileHandle = IntPtr.Zero;
						}
						MobileDeviceNative.Closesocket(afcSocket);
						afcSocket = IntPtr.Zero;
					}
                }
            }
            return this.IsConnected;
        }

        /// <summary>
        /// Each handle is closed only when non-zero, so a second call does nothing but clear the
        /// flag again.
        /// </summary>
        internal virtual void Disconnect()
        {
            if(this.fileHandle != IntPtr.Zero) {
                MobileDeviceNative.AFCConnectionClose(this.fileHandle);
                this.fileHandle = IntPtr.Zero;
            }
            if(this.afcSocket != IntPtr.Zero) {
                MobileDeviceNative.Closesocket(afcSocket);
                this.afcSocket = IntPtr.Zero;
            }
            this.IsConnected = false;
        }

        internal bool Reconnect()
        {
            // With no connection or no handle there is nothing to check, so one plain Connect
            // attempt decides the result.
            if(!this.IsConnected || GetSessionHandle() == IntPtr.Zero)
				return this.Connect();
			
            bool result;
            // A connection the native layer still reports as valid returns true at once, without
            // reopening.
            if(!(result = MobileDeviceNative.AFCConnectionIsValid(GetSessionHandle()))) {
                // Cleared first because Connect returns early when _IsConnected is already true.
                this._IsConnected = false;
                int i = 0;
                // Up to three Connect attempts, with a 200 ms pause after each failure, so at most
                // about 600 ms is spent waiting before false is returned.
                while(i < 3) {
                    if(this.Connect()) {
                        result = true;
                        break;
                    }
                    ++i;
                    System.Threading.Thread.Sleep(200);
                }
            }

            return result;
        }
		
		/// <summary>
		/// Reads the local file in 1 MiB chunks and writes each chunk to the device stream until a
		/// read returns 0 or the connection drops. It returns true only if the copy was not
		/// cancelled and the connection is still up. A cancel from the callback deletes the partial
		/// file on the device.
		/// </summary>
		bool DoCopySteam(System.IO.FileStream readStream,DeviceFileStream sendStream,DataTransferDelegate progressHandler)
		{
			bool Cancel = false;
			int lastReportTick = Environment.TickCount;
			long totalSize = readStream.Length;
			long currentSize = 0;
			long transferredBytes = 0;

			// 0x100000 bytes is 1,048,576, the chunk size for each read and write.
			byte[] buffer = new byte[0x100000];
			while (this.IsConnected) {
				int readbytes = readStream.Read (buffer, 0, buffer.Length);
				currentSize += readbytes;
				transferredBytes += readbytes;
				if (readbytes > 0) {
					// Progress is reported only after at least one tick has passed, so a chunk
					// read within the same tick carries its bytes into the next report through
					// transferredBytes.
					if (Environment.TickCount - lastReportTick >= 1 && progressHandler != null) {
						// Bytes per second since the last report. For example, 1,048,576 bytes
						// over 15 ticks gives 1,048,576 × 1000 / 16 = 65,536,000; the +1 keeps the
						// divisor above the elapsed ticks.
						int speed = (int)(transferredBytes * 1000 / (Environment.TickCount - lastReportTick + 1));
						progressHandler (totalSize, currentSize, speed, readStream.Name, ref Cancel);
						lastReportTick = Environment.TickCount;
						transferredBytes = 0;
						if (Cancel) {
							// The chunk just read is not written; the partial device file is
							// removed through DeleteFile, which also raises the delete events.
							this.DeleteFile(sendStream.Name);	
							break;
						}
					}
					
					sendStream.Write (buffer, 0, readbytes);
				} else {
					break;
				}
			}
			// A connection lost mid-copy ends the loop, and the false connection state makes the
			// result false.
			return Cancel == false && IsConnected;
		}

        public bool CopyToPhone(string sourceOnComputer, String destinationOniPhone)
        {
            List<string> FileList=null;
			// A null list means copied paths are not collected.
			return CopyToPhone(sourceOnComputer, destinationOniPhone, ref FileList);
        }

        public bool CopyToPhone(string sourceOnComputer, String destinationOniPhone, ref List<string> FileList)
        {
            // Passes null callbacks so the copy runs with no progress or completion reports.
            return CopyToPhone(sourceOnComputer, destinationOniPhone, null, null, ref FileList);
        }

        public bool CopyToPhone(string sourceOnComputer, String destinationOniPhone, DataTransferDelegate progressCallback)
        {
            return CopyToPhone(sourceOnComputer, destinationOniPhone, progressCallback, null);
        }

        public bool CopyToPhone(string sourceOnComputer, String destinationOniPhone,
                                DataTransferDelegate progressCallback,
                                DataTransferCompletedDelegate completedCallback)
        {
            List<string> FileList=null;
			return CopyToPhone(sourceOnComputer, destinationOniPhone, progressCallback, completedCallback, ref FileList);
        }

        /// <summary>
        /// The source must exist on the computer as a file or a folder; otherwise false is returned
        /// before any callback runs.
        /// </summary>
        public virtual bool CopyToPhone(string sourceOnComputer, string destinationOnPhone, DataTransferDelegate progressCallback,
                                        DataTransferCompletedDelegate completedCallback, ref List<string> fileList)
        {
			bool IfDir = false;
			bool IfFile = false;
			if (File.Exists (sourceOnComputer)) {
				IfFile = true;
			} else {
				if (Directory.Exists (sourceOnComputer)) {
					IfDir = true;
				}else{
					return false;
				}
			}

            bool success = false;
            string message = "";
            int errCode = 0;
            string file_name = Path.GetFileName(sourceOnComputer);

            // A trailing "/" marks the destination as a folder and appends the source name, so
            // "C:\a\b.txt" to "/Docs/" becomes "/Docs/b.txt"; without it the destination is used
            // as the full target path.
            if(destinationOnPhone.EndsWith("/"))
                destinationOnPhone = destinationOnPhone + file_name;
			
            // For a folder, the device folder is created if missing and recorded in the list. Its
            // files and then its subfolders are copied with "dest/" so each child's name is
            // appended. The folder branch returns true whatever the children's results.
            if (IfDir) {
            	if (!this.Exists(destinationOnPhone)) {
					this.CreateDirectory (destinationOnPhone);
				}
            	if (fileList != null)
					fileList.Add (destinationOnPhone);
				
				string ss = destinationOnPhone + "/";
				foreach(string full_item in Directory.GetFiles(sourceOnComputer)) {
					this.CopyToPhone(full_item,  ss, progressCallback, completedCallback, ref fileList);
				}
				foreach(string full_item in Directory.GetDirectories(sourceOnComputer)) {
					this.CopyToPhone(full_item,  ss, progressCallback, completedCallback, ref fileList);
				}
				return true;
            }
            if (IfFile) {
				// When PublicModule.IsNotSuffixed returns false, the file is skipped, reported as
				// success and not added to the list.
				if (!PublicModule.IsNotSuffixed(sourceOnComputer))
					return true;

	            bool Cancel = false;
	            if(progressCallback != null) {
	                // The first progress call uses total 100, current 0 and speed 0; cancelling
	                // here returns false before any stream is opened or completedCallback runs.
	                progressCallback(100,0,  0,sourceOnComputer,ref Cancel);
	                if(Cancel)
	                    return false;
	            }
	            try {
	                // The local stream is disposed by using and the device stream is closed in
	                // finally. The inner catch covers errors during the copy, and the outer catch
	                // covers errors while opening either stream.
	                using(System.IO.FileStream sourceStream = File.OpenRead(sourceOnComputer)) {
	                    DeviceFileStream destStream = DeviceFileStream.OpenWrite(this, destinationOnPhone);
	                    try {
	                        success = DoCopySteam(sourceStream, destStream, progressCallback);
	                    } catch(Exception ex) {
	                        message = ex.Message;
	                        success = false;
	                    }
	                    finally
	                    {
							if (destStream != null)
								destStream.Close ();
	                    }
	                }
	            } catch(Exception ex) {
	                message = ex.Message;
	                // The error code stays 0 unless the inner exception's message parses as an
	                // integer.
	                if(ex.InnerException != null)
	                    Int32.TryParse(ex.InnerException.Message, out errCode);
	                success = false;
	            }
	            // Runs once per file, after success or failure, with the device path before the
	            // local path.
	            if(completedCallback != null) {
	                completedCallback(new DataTransferCompletedEventArgs(success, destinationOnPhone, sourceOnComputer, message, errCode));
	            }
	            // Only files that copied successfully are added to the list.
	            if(success && fileList != null)
	                fileList.Add(destinationOnPhone);
	            return success;
			}
			return false;
        }

        public virtual bool CreateDirectory(string path)
        {
            // True only when AFCDirectoryCreate returns 0; IsConnected is not checked first.
            var errorCode = MobileDeviceNative.AFCDirectoryCreate(fileHandle, MobileDeviceNative.ToUtf8Bytes(path));
            return (errorCode == 0);
        }

        bool DeleteDirectoryRecursive(System.String path)
        {
			// Lists every entry of the folder, files and folders alike, and builds each child path
			// by joining with "/".
			var files = GetFileInfos (path);
			foreach (iPhoneFileInfo iphoneInfo in files) {
				string childPath = path + "/" + iphoneInfo.Name;
				// Files and links are removed one by one; a link's target is left alone. Folders
				// are walked into first, so the folder is empty when it is removed. The first
				// failure stops the whole walk.
				if (!iphoneInfo.IsDirectory) {
					if (!this.DeleteFile (childPath))
						return false;
				}
				else if (!this.DeleteDirectoryRecursive (childPath))
					return false;
			}
			// Once the children are gone, the non-recursive DeleteDirectory removes the folder
			// itself and raises its events.
			return this.DeleteDirectory (path);
        }

        public bool DeleteDirectory(System.String path)
        {
            // Only a folder, or a link to a folder, is removed; any other path returns false with
            // no events raised.
            if(IsDirectory(path)) {
                iPhoneDirectoryOrFileDeletingEventArgs deletingEventArgs = new iPhoneDirectoryOrFileDeletingEventArgs(path, true, false);
                iPhoneDirectoryOrFileDeletedEventArgs deletedEventArgs = new iPhoneDirectoryOrFileDeletedEventArgs(path, true, false, null);
                _Device.RaiseDirectoryOrFileDeleting(deletingEventArgs);
                // A Deleting handler that sets Cancel skips the removal. The Deleted event is
                // still raised, carrying Success as the constructor left it.
                if(!deletingEventArgs.Cancel) {
                    try {
                        int result = MobileDeviceNative.AFCRemovePath(fileHandle, MobileDeviceNative.ToUtf8Bytes(path));
                        deletedEventArgs.Success = (result == 0);

                        if(result != 0)
                            this.GetLastError();
                    } catch(Exception ex) {
                        // Exceptions are logged to the console and stored in the event args
                        // instead of being thrown.
                        Console.WriteLine("删除目录 " + path + " 失败。" + ex.Message);
                        deletedEventArgs.Success = false;
                        deletedEventArgs.err = ex;
                    }
                }
                _Device.RaiseDirectoryOrFileDeleted(deletedEventArgs);
                return deletedEventArgs.Success;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Non-recursive calls need an empty folder; recursive calls check IsDirectory first, then
        /// walk the tree.
        /// </summary>
        public bool DeleteDirectory(System.String path, bool recursive)
        {
            if(!recursive)
                return DeleteDirectory(path);
            else
                return IsDirectory(path) && DeleteDirectoryRecursive(path);
        }

        public bool DeleteFile(System.String path)
        {
            // A path that Exists cannot see, including every path while disconnected, returns true
            // with no events.
            if(Exists(path)) {
                // Follows the same Deleting, remove, Deleted pattern as DeleteDirectory, with
                // false in the second argument of both event args.
                iPhoneDirectoryOrFileDeletingEventArgs deletingEventArgs = new iPhoneDirectoryOrFileDeletingEventArgs(path, false, false);
                iPhoneDirectoryOrFileDeletedEventArgs deletedEventArgs = new iPhoneDirectoryOrFileDeletedEventArgs(path, false, false, null);
                _Device.RaiseDirectoryOrFileDeleting(deletingEventArgs);
                if(!deletingEventArgs.Cancel) {
                    try {
                        int result = MobileDeviceNative.AFCRemovePath(fileHandle, MobileDeviceNative.ToUtf8Bytes(path));
                        deletedEventArgs.Success = (result == 0);
                    } catch(Exception ex) {
                        Console.WriteLine("删除文件 " + path + " 失败。" + ex.Message);
                        deletedEventArgs.Success = false;
                        deletedEventArgs.err = ex;
                    }
                }
                _Device.RaiseDirectoryOrFileDeleted(deletedEventArgs);
                return deletedEventArgs.Success;
            }
            return true;
        }

        /// <summary>
        /// Mirrors DoCopySteam in the other direction. It reads 1 MiB chunks from the device and
        /// writes them to the local stream. The total for progress comes from FileSize, which costs
        /// one more round trip. A cancel ends the loop before the current chunk is written and
        /// leaves the partial local file in place.
        /// </summary>
        bool DoReceiveStream(System.IO.FileStream destStream, DeviceFileStream sourceStream, DataTransferDelegate progressHandler)
        {
            byte[] buffer = new byte[1048576];
            bool Cancel = false;
            int lastReportTick = Environment.TickCount;
            long totalSize = this.FileSize(sourceStream.Name);
            long currentSize = 0;
            long transferredBytes = 0;
            while(this.IsConnected) {
                int readbytes = sourceStream.Read(buffer, 0, buffer.Length);
                // Checked before the counters change, so a final empty read is never reported as
                // progress.
                if(readbytes <= 0)
                    break;

                currentSize += readbytes;
                transferredBytes += readbytes;
                if(Environment.TickCount - lastReportTick >= 1 && progressHandler != null) {
                    // Same bytes-per-second estimate as in DoCopySteam, for example 1,048,576
                    // bytes over 15 ticks gives 65,536,000.
                    int speed = (int)(transferredBytes * 1000 / (Environment.TickCount - lastReportTick + 1));
                    progressHandler(totalSize, currentSize,  speed,destStream.Name,ref Cancel);
                    lastReportTick = Environment.TickCount;
                    transferredBytes = 0;
                    if(Cancel)
                        break;
                }
                destStream.Write(buffer, 0, readbytes);
            }
            return !Cancel && this.IsConnected;
        }
		

        public bool DownFromPhone(string sourceOniPhone, String destinationOnComputer)
        {
            List<string> FileList=null;
			// A null list means downloaded paths are not collected.
			return this.DownFromPhone(sourceOniPhone, destinationOnComputer, ref FileList);
        }

        public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, ref List<string> FileList)
        {
            return this.DownFromPhone(sourceOniPhone, destinationOnComputer, null, null, ref FileList);
        }

        public bool DownFromPhone(string sourceOniPhone, String destinationOnComputer,
                                DataTransferDelegate progressCallback,
                                DataTransferCompletedDelegate completedCallback)
        {
            List<string> FileList=null;
			return this.DownFromPhone(sourceOniPhone, destinationOnComputer, progressCallback, completedCallback, ref FileList);
        }

        /// <summary>
        /// GetFileInfo throws when the path is empty or the device is disconnected, and a missing
        /// source returns false before anything on the computer changes.
        /// </summary>
        public bool DownFromPhone(string sourceOnPhone, System.String destinationOnComputer, DataTransferDelegate progressCallback,
                                     DataTransferCompletedDelegate completedCallback, ref List<string> FileList)
        {
            iPhoneFileInfo fileInfo = this.GetFileInfo(sourceOnPhone);
            if(!fileInfo.Exist)
                return false;
            bool success = false;
            string message = "";

            // An existing local file is deleted first, even when the source is a folder, so a
            // folder of that name can then be created.
            if(File.Exists(destinationOnComputer))
                File.Delete(destinationOnComputer);

            string fileName = GetFileNameFromPath(sourceOnPhone);
			// A trailing backslash marks the destination as a folder and appends the device name
			// with invalid characters replaced, so on Windows "/DCIM/a:b.jpg" to "D:\out\" becomes
			// "D:\out\a_b.jpg".
			if (destinationOnComputer.EndsWith(@"\")) {
				if (VerifyFileName(fileName))
					fileName = ReplaceInvalidFileNameChars(fileName);
	            destinationOnComputer += fileName;
			}

			// Files and links that do not lead to a folder are streamed; links to folders take the
			// folder branch below.
			if(!fileInfo.IsDirectory&&!fileInfo.IsLinkToDir) {
                bool Cancel = false;
                if(progressCallback != null) {
                    progressCallback(100, 0, 0,sourceOnPhone,ref Cancel);
                    if(Cancel)
                        return false;
                }
				try
				{
					
					// File.Create makes or truncates the local file, and the device stream opened
					// for the source path is read in DoReceiveStream.
					using(System.IO.FileStream sendStream = File.Create(destinationOnComputer)) {
						DeviceFileStream sourceStream = DeviceFileStream.Create(this, sourceOnPhone);
						try
						{
							success = DoReceiveStream(sendStream, sourceStream, progressCallback);
						}
						catch(Exception ex) {
						Console.WriteLine("文件拷贝失败 "+ sourceOnPhone+" "+ ex.Message );
							message = ex.Message;
							success = false;
						}
						finally
						{
							if (sourceStream != null)
								sourceStream.Close();
						}
					}
				}catch(Exception ex)
				{
							Console.WriteLine("文件拷贝失败 "+ sourceOnPhone+" "+ ex.Message );
					message = ex.Message;
					success = false;
				}
				// Called once per file with the device path first; no error code is passed in this
				// direction.
				if(completedCallback != null)
					completedCallback(new DataTransferCompletedEventArgs(success, sourceOnPhone, destinationOnComputer, message));
					
				if(success && FileList!=null)
					FileList.Add(destinationOnComputer);
				return success;
            }
            // Folder branch: the last segment of the local path is cleaned of invalid characters
            // before the folder is created.
            string dir = Path.GetDirectoryName(destinationOnComputer);
            string filename = Path.GetFileName(destinationOnComputer);
			if (VerifyFileName(filename)) {
				filename = ReplaceInvalidFileNameChars(filename);
				destinationOnComputer = Path.Combine(dir, filename);
			}
			
            if(!Directory.Exists(destinationOnComputer))
                Directory.CreateDirectory(destinationOnComputer);
			
			if(FileList!=null)
				FileList.Add(destinationOnComputer);
				
			// Children get the folder path plus a backslash, so each one takes the branch at the
			// top and appends its own name. The device path is trimmed of trailing '/' before
			// joining. Files go first, then subfolders, and child failures do not change the true
			// result.
			string destinationFolder = destinationOnComputer+@"\";
            foreach(string item in this.GetFiles(sourceOnPhone)) {
                    this.DownFromPhone(sourceOnPhone.TrimEnd(new char[]{'/'}) + "/" + item, destinationFolder, progressCallback, completedCallback, ref FileList);
            }
			
            foreach(string item in this.GetDirectories(sourceOnPhone)) {
                    this.DownFromPhone(sourceOnPhone.TrimEnd(new char[]{'/'}) + "/" + item,destinationFolder, progressCallback, completedCallback, ref FileList);
            }
            return true;

        }

        public System.IO.Stream OpenFile(string pathOnDevice)
        {
            // The caller owns the returned stream and must close it.
            return DeviceFileStream.Open(this, pathOnDevice);
        }

        /// <summary>
        /// Returns null when disconnected, when the path is empty, or when the file is missing or
        /// has size 0. The stream is pre-sized to the reported size and left positioned at its end
        /// after the writes, so callers seek to 0 before reading.
        /// </summary>
        public System.IO.MemoryStream GetFileContentsInMemoryStream(string pathOnDevice)
        {
            if(IsConnected && !String.IsNullOrEmpty(pathOnDevice)) {
                iPhoneFileInfo fileInfo = this.GetFileInfo(pathOnDevice);
                if(fileInfo.Exist && fileInfo.Size != 0) {
                    MemoryStream result = new MemoryStream((int)fileInfo.Size);
                    using(DeviceFileStream fileStream = DeviceFileStream.Create(this, pathOnDevice)) {
                        int bufferSize = 65536;
                        byte[] buffer = new byte[bufferSize];
                        while(this.IsConnected) {
                            int count = 0;
                            count = fileStream.Read(buffer, 0, bufferSize);
                            if(count <= 0) {
                                break;
                            }
                            result.Write(buffer, 0, count);
                        }
                    }
                    return result;
                }
                return null;
            }
            return null;
        }

        public bool Exists(string path)
        {
            // Returns false when disconnected or when the path is empty. Otherwise existence is
            // decided only by the native status, and links are not followed.
            if(IsConnected && !String.IsNullOrEmpty(path)) {
                uint outCount = 0;
                IntPtr dictionaryPtr = IntPtr.Zero;
                dictionaryPtr = IntPtr.Zero;
								iTunesVersionType _iTunesVersionType = DeviceManager.Instance.ITunesType;
								if (_iTunesVersionType == iTunesVersionType.iTunesOld) {
									if (MobileDeviceNative.AFCGetFileInfo(fileHandle, MobileDeviceNative.ToUtf8Bytes(path), ref dictionaryPtr, ref outCount) != 0) {
										return false;
									}
								} else if (MobileDeviceNative.AFCFileInfoOpen(fileHandle, MobileDeviceNative.ToUtf8Bytes(path), ref dictionaryPtr) != 0) {
									return false;
								}
								
								// The details returned by the call are released with the method
								// that matches the API used to get them.
								if (dictionaryPtr != IntPtr.Zero) {
									if (DeviceManager.Instance.ITunesType == iTunesVersionType.iTunesOld)
										CoreFoundationNativeMethods.Release (dictionaryPtr);
									else
										MobileDeviceNative.AFCKeyValueClose (dictionaryPtr);
									}
								return true;
            }
            return false;
        }

        public long FileSize(string path)
        {
            // Throws in the same cases as GetFileInfo.
            return this.GetFileInfo(path).Size;
        }

        /// <summary>
        /// Sums the sizes of every path, folders included. It stops early and returns the partial
        /// sum once the connection drops.
        /// </summary>
        public long GetTotalSize(List<string> paths)
        {
            long size = 0;
            foreach(var path in paths) {
                if(!IsConnected)
                    break;
                this.AddPathSize(path, ref size);
            }
            return size;
        }

        void AddFileInfoSize(iPhoneFileInfo fileInfo, ref long totalSize)
        {
            // Only entries with IsDirectory are walked; IsLinkToDir is not checked here, so a link
            // adds its own Size.
            if(fileInfo.IsDirectory) {
                var files = GetFileInfos(fileInfo.Path);
                foreach(var file in files) {
                    if(!IsConnected)
                        break;
                    AddFileInfoSize(file, ref totalSize);
                }
            } else {
                totalSize += fileInfo.Size;
            }

        }
		
        void AddPathSize(System.String path, ref long totalSize)
        {
            AddFileInfoSize(this.GetFileInfo(path), ref totalSize);
        }

        /// <summary>
        /// Counts nested GetFileInfo calls made while resolving link targets; [ThreadStatic] gives
        /// each thread its own counter, so concurrent lookups do not share a depth.
        /// </summary>
        [ThreadStatic]
        static int linkDepth;

        /// <summary>
        /// A null or empty path throws ArgumentNullException and a disconnected device throws
        /// DeviceNotConnected. A missing path does not throw and comes back with Exist false.
        /// </summary>
        public iPhoneFileInfo GetFileInfo(string path)
        {
            iPhoneFileInfo fileInfo = new iPhoneFileInfo(path);
            IntPtr dictionaryPtr = IntPtr.Zero;
            uint count = 0;
            if(string.IsNullOrEmpty(path))
                    throw new ArgumentNullException(path);
            if(!IsConnected)
                    throw new DeviceNotConnected("设备未连接");
			iTunesVersionType _iTunesVersionType = DeviceManager.Instance.ITunesType;
			int status = 0;
			// The older API returns count bytes of alternating null-terminated key and value
			// strings. For a buffer "ab\0cd\0" with count 6, the key is "ab", i moves to 3, the
			// value is "cd", i moves to 6 and the loop ends. Pairs with an empty key are dropped.
			if (_iTunesVersionType == iTunesVersionType.iTunesOld)
				{
				    status = MobileDeviceNative.AFCGetFileInfo(fileHandle,
				                                             MobileDeviceNative.ToUtf8Bytes(path),
				                                             ref dictionaryPtr,ref count);
				    if(status == 0) {
			            string tmpKey = null;
			            string tmpValue = null;
		                uint i = 0;
		                while(i < count) {
		                    IntPtr tmpKeyPtr = new IntPtr(dictionaryPtr.ToInt32() + i);
		                    tmpKey = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(tmpKeyPtr);
		                    i += (uint)(tmpKey.Length + 1);
		                    tmpKeyPtr = new IntPtr(dictionaryPtr.ToInt32() + i);
		                    tmpValue = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(tmpKeyPtr);
		                    i += (uint)(tmpValue.Length + 1);
		                    if(!String.IsNullOrEmpty(tmpKey)) {
		                        fileInfo.AddInfo(tmpKey, tmpValue);
		                    }
		                }
				    }
				}else {
				    status = MobileDeviceNative.AFCFileInfoOpen(fileHandle,
				                                             MobileDeviceNative.ToUtf8Bytes(path),
				                                             ref dictionaryPtr);
				    if(status == 0) {
						// The newer API hands out one pair per read until the key is null or
						// empty, and the handle is then closed.
						while (true) {
							IntPtr key = IntPtr.Zero;
							IntPtr value = IntPtr.Zero;
							MobileDeviceNative.AFCKeyValueRead (dictionaryPtr, ref key, ref value);
							string k = System.Runtime.InteropServices.Marshal.PtrToStringAnsi (key);
							string v = System.Runtime.InteropServices.Marshal.PtrToStringAnsi (value);
							if (String.IsNullOrEmpty (k))
								break;
							fileInfo.AddInfo (k, v);
						}
						MobileDeviceNative.AFCKeyValueClose (dictionaryPtr);
				    }
				}
				
            fileInfo.Exist = (status == 0);
            // A link is marked IsLinkToDir only when its target is a different path that is itself
            // a directory. Checking that target calls GetFileInfo again, so each link costs one
            // more round trip.
            // Links are followed at most 40 deep, so links that lead to each other end as no folder.
            linkDepth++;
            try {
                if(fileInfo.IsLink && fileInfo.Path != fileInfo.LinkTargetAbsolutePath && linkDepth <= 40 && IsDirectory(fileInfo.LinkTargetAbsolutePath)) {
                    fileInfo.IsLinkToDir = true;
                }
            } finally {
                linkDepth--;
            }
            return fileInfo;
        }

        public List<iPhoneFileInfo> GetFileInfos(string path)
        {
            return this.GetFileInfoList(path, ListFilter.All);
        }

        /// <summary>
        /// Opens the folder and reads names until the native call returns a null pointer, skipping
        /// "." and "..". Each entry costs one GetFileInfo call, and links cost more. A status of 8
        /// throws, and any other failed open gives an empty list.
        /// </summary>
        List<iPhoneFileInfo> GetFileInfoList(System.String path, ListFilter filesOrDirectories)
        {
            IntPtr dictionaryPtr = IntPtr.Zero;
            IntPtr pathStrPtr = IntPtr.Zero;
            if(string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path不能为空");
            if(!IsConnected)
                throw new DeviceNotConnected("设备未连接");
            int status = MobileDeviceNative.AFCDirectoryOpen(fileHandle, MobileDeviceNative.ToUtf8Bytes(path), ref dictionaryPtr);
            var list = new List<iPhoneFileInfo>();
            if(status == 0) {
                MobileDeviceNative.AFCDirectoryRead(fileHandle, dictionaryPtr, ref pathStrPtr);
                while(pathStrPtr != IntPtr.Zero) {
                    // Names are brought to composed form (NFC), so a name the device sends
                    // decomposed matches the same text typed on the computer.
                    string FileName = MobileDeviceNative.PtrToUtf8String(pathStrPtr);
                    FileName = FileName.Normalize(System.Text.NormalizationForm.FormC);//Unicode字符转码
                    if(FileName != ".." && FileName != ".") {
			            // "/var/" with "a" gives "/var/a", and the root "/" with "a" gives "/a".
			            string childPath = path.TrimEnd("/".ToCharArray()) + "/" + FileName;
                        iPhoneFileInfo info = this.GetFileInfo(childPath);
                        if(info != null) {
                            // OnlyFiles and OnlyDirectories both treat a link to a folder as a
                            // folder.
                            switch(filesOrDirectories) {
                                case ListFilter.OnlyFiles:
                                    if(!info.IsDirectory && !info.IsLinkToDir)
                                        list.Add(info);
                                    break;
                                case ListFilter.OnlyDirectories:
                                    if(info.IsDirectory || info.IsLinkToDir)
                                        list.Add(info);
                                    break;
                                case ListFilter.All:
                                    list.Add(info);
                                    break;
                            }
                        }
                    }
                    MobileDeviceNative.AFCDirectoryRead(fileHandle, dictionaryPtr, ref pathStrPtr);
                }
                // The folder handle is closed only after every entry has been read.
                MobileDeviceNative.AFCDirectoryClose(fileHandle, dictionaryPtr);
                return list;
            }
            if(status == 8)
                throw new Exception("错误操作，目录不能作为文件读取");
            return list;
        }

        public string[] GetDirectories(string path)
        {
            ArrayList list = new ArrayList();
            // Links to folders are listed as folders; only names are returned, never full paths.
            List<iPhoneFileInfo> fileInfos = this.GetFileInfoList(path, ListFilter.OnlyDirectories);
            if(fileInfos != null)
                foreach(iPhoneFileInfo iphoneInfo in fileInfos) {
                    list.Add(iphoneInfo.Name);
                }
            return list.ToArray(typeof(string)) as string[];
        }

        public string[] GetFiles(string path)
        {
            return this.GetFiles(path, false);
        }

        public string[] GetFiles(string path, bool bIncludeDirs)
        {
            ArrayList list = new ArrayList();
            // With bIncludeDirs true every entry is named; otherwise only files and links that do
            // not lead to a folder.
            List<iPhoneFileInfo> fileInfos = this.GetFileInfoList(path, bIncludeDirs ? ListFilter.All : ListFilter.OnlyFiles);
            if(fileInfos != null)
                foreach(iPhoneFileInfo iphoneInfo in fileInfos) {
                    list.Add(iphoneInfo.Name);
                }
            return list.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// True when at least one folder or link to a folder has a name that matches no filter,
        /// compared trimmed and lowercase. With folders "Temp" and "Docs" and filter "temp", Temp
        /// is excluded and Docs gives true. Null filters are ignored, and a missing path gives
        /// false.
        /// </summary>
        public bool HasDirectories(string path, params string[] filters)
        {
            bool found = false;
            if(!this.Exists(path))
                return found;

            List<iPhoneFileInfo> list = this.GetFileInfoList(path, ListFilter.All);
            if(list != null) {
                foreach(iPhoneFileInfo iphoneInfo in list) {
                    if(iphoneInfo.IsLinkToDir || iphoneInfo.IsDirectory) {
                        found = true;
                        for(int j = 0; j < filters.Length; j++) {
                            if(filters[j] != null && iphoneInfo.Name.Trim().ToLower() == filters[j].Trim().ToLower()) {
                                found = false;
                            }
                        }
                        if(found)
                            break;
                    }
                }
            }
            return found;
        }

        public bool IsDirectory(System.String path)
        {
            // Throws in the same cases as GetFileInfo; a link counts when its target resolves to a
            // folder.
            iPhoneFileInfo fileInfo = this.GetFileInfo(path);
            return fileInfo.IsDirectory || fileInfo.IsLinkToDir;
        }

        public bool Rename(string srcPath, System.String dstPath)
        {
            if(_IsConnected) {
                // True only for status 0; when not connected, false is returned without a native
                // call.
                int i = MobileDeviceNative.AFCRenamePath(fileHandle,
                                                                 MobileDeviceNative.ToUtf8Bytes(srcPath),
                                                                 MobileDeviceNative.ToUtf8Bytes(dstPath));
                return 0 == i;
            }
            return false;
        }

        public byte[] GetFileSHA1(string path)
        {
            //计算HASH
            IntPtr session = CoreFoundationNativeMethods.CreateStringWithCString(IntPtr.Zero,
                                                    MobileDeviceNative.ToUtf8Bytes(path),
                                                    kCFStringEncodingUTF8);
                        // The path string is released right after the operation is created, since
                        // only the operation is used from here on.
                        IntPtr command = MobileDeviceNative.AFCOperationCreateGetFileHash(IntPtr.Zero, session, IntPtr.Zero);
                        if (session != IntPtr.Zero) {
                            CoreFoundationNativeMethods.Release(session);
                            session = IntPtr.Zero;
                        }
			                        int timeout = MobileDeviceNative.AFCConnectionGetIOTimeout(GetSessionHandle());
			                        // The value returned here is overwritten by the operation's
			                        // own result status on the next line, so only that status
			                        // decides success.
			                        int status = MobileDeviceNative.AFCConnectionProcessOperation(GetSessionHandle(), command, timeout);

			                        status = MobileDeviceNative.AFCOperationGetResultStatus(command);
			                        if(status == 0) {
									IntPtr outputValue = MobileDeviceNative.AFCOperationGetResultObject(command); 
			                            // The result object is converted to managed bytes before
			                            // the operation that owns it is released.
			                            byte[] result = CFConverter.FromCFObject(outputValue) as byte[];
			                            if(command != IntPtr.Zero) {
			                                CoreFoundationNativeMethods.Release(command);
			                                command = IntPtr.Zero;
			                            }
			                            return result;
			                        }
			                        if(command != IntPtr.Zero) {
			                            CoreFoundationNativeMethods.Release(command);
			                            command = IntPtr.Zero;
			                        }
			                        // The exception message carries the AFC error text when there
			                        // is any, otherwise the numeric status.
			                        string afcErrorMessage = GetLastError();
                        string errorCodeFormat = "获取设备文件 {0} 的SHA1 时系统报告了错误代码: ";
			                        string msg = string.Format(errorCodeFormat,
			                                                   path) +
			                                                   ((string.IsNullOrEmpty(afcErrorMessage)) ? status.ToString() : afcErrorMessage);
			                        throw new System.IO.IOException(msg);
        }

        /// <summary>
        /// A negative endPosition throws before any native call. Otherwise it runs the same create,
        /// run, check and release sequence as GetFileSHA1, with endPosition passed to the ranged
        /// hash operation.
        /// </summary>
        public byte[] GetFileSHA1WithRange(string path, long endPosition)
        {
            if(endPosition < 0)
                throw new ArgumentOutOfRangeException("endPosition 必须大于等于0");

            IntPtr session = CoreFoundationNativeMethods.CreateStringWithCString(IntPtr.Zero,
                                                    MobileDeviceNative.ToUtf8Bytes(path),
                                                    kCFStringEncodingUTF8);
	                     IntPtr command = MobileDeviceNative.AFCOperationCreateGetFileHashWithRange(IntPtr.Zero,
			                                       session,
			                                       IntPtr.Zero,
			                                       IntPtr.Zero,
			                                       endPosition,
			                                       IntPtr.Zero,
			                                       IntPtr.Zero);
	                        if (session != IntPtr.Zero) {
	                            CoreFoundationNativeMethods.Release(session);
	                            session = IntPtr.Zero;
	                        }

	                        int timeout = MobileDeviceNative.AFCConnectionGetIOTimeout(GetSessionHandle());
	                        // As in GetFileSHA1, only the result status read next decides success.
	                        int status = MobileDeviceNative.AFCConnectionProcessOperation(GetSessionHandle(), command, timeout);

	                        status = MobileDeviceNative.AFCOperationGetResultStatus(command);
	                        if(status == 0) {
								                        IntPtr outputValue = MobileDeviceNative.AFCOperationGetResultObject(command);
								                        byte[] result = CFConverter.FromCFObject(outputValue) as byte[];
								                        if(command != IntPtr.Zero) {
								                            CoreFoundationNativeMethods.Release(command);
								                            command = IntPtr.Zero;
								                        }
								                        return result;
	                        }
	                        if(command != IntPtr.Zero) {
	                            CoreFoundationNativeMethods.Release(command);
	                            command = IntPtr.Zero;
	                        }
	                        // Failure handling matches GetFileSHA1: the AFC error text, or the
	                        // status number, is placed in an IOException.
	                        string afcErrorMessage = GetLastError();
                        string errorCodeFormat = "获取设备文件 {0} 的SHA1 时系统报告了错误代码: ";
	                        string msg = string.Format(errorCodeFormat,
	                                                   path) +
	                                                   ((string.IsNullOrEmpty(afcErrorMessage)) ? status.ToString() : afcErrorMessage);
	                        throw new System.IO.IOException(msg);
        }

    }


}
