/*
 * Wraps a file on a device session as a .NET Stream, passing each read, write, seek, tell, resize,
 * flush, lock and close to native AFC file-reference calls on the connection handle taken from the
 * owning file system. The static Open methods convert a path to UTF-8 bytes and try to open it up
 * to three times, 250 ms apart. On result 7 they reconnect the file system once and start again;
 * otherwise they throw an IOException. The stream keeps the open mode, which gates Read and Write,
 * and the native handle, which Dispose closes. The TRACE define keeps the Trace call in Open
 * compiled in.
 */
#define TRACE

using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DeviceIo {
 internal class DeviceFileStream : Stream {
  /// <summary>
  /// Each value is cast straight to int and passed to the native open call, so the numbers
  /// themselves are what the device receives.
  /// </summary>
  public enum AccessMode {
   ReadOnly = 1,
   ReadWrite = 2,
   WriteOnly = 3,
   Write = 4,
   Append = 5,
   ReadAppend = 6
  }

  private AccessMode openMode;

  /// <summary>
  /// Native file reference, which Dispose sets to zero once it has closed it.
  /// </summary>
  private ulong handle;

  /// <summary>
  /// Session handle copied from the owner in the constructor and never read from the owner again.
  /// </summary>
  private IntPtr connection;

  /// <summary>
  /// Used only to fetch error text when a read or write fails.
  /// </summary>
  private MileLia.FileSystemBase owner;

  public override bool CanRead {
   [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get {
    return openMode == AccessMode.ReadWrite || openMode == AccessMode.ReadOnly || openMode == AccessMode.ReadAppend;
   }
  }

  public override bool CanSeek {
   [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get {
    return true;
   }
  }

  public override bool CanTimeout {
   [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get {
    return false;
   }
  }

  public override bool CanWrite {
   [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get {
    // Every mode except ReadOnly counts as writable, the same rule Write enforces.
    return openMode == AccessMode.Write || openMode == AccessMode.WriteOnly || openMode == AccessMode.Append || openMode == AccessMode.ReadAppend || openMode == AccessMode.ReadWrite;
   }
  }

  public override long Length {
   [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get {
    // Length saves the position, seeks to the end, reads the position there and seeks back, so the
    // file pointer moves for the duration of the call. For a 1000-byte file at position 200 it
    // returns 1000 and leaves the position at 200.
    long oldPosition = Position;
    Seek(0, SeekOrigin.End);
    long length = Position;
    Seek(oldPosition, SeekOrigin.Begin);
    return length;
   }
  }

  public string Name {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get; [MethodImpl(MethodImplOptions.NoInlining)]
   private set;
  }

  public override long Position {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get {
    ulong value = 0;
    // The tell's return code is not checked, so if the call leaves value untouched the position
    // reads as 0.
    MobileDeviceInterop.MobileDeviceNative.AFCFileRefTell((IntPtr)connection, (ulong)handle, ref value);
    return (long)value;
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   set {
    Seek(value, SeekOrigin.Begin);
   }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private DeviceFileStream(MileLia.FileSystemBase fileSystem, string fileName, ulong fileHandle, AccessMode mode) {
   owner = fileSystem;
   connection = (IntPtr)fileSystem.GetSessionHandle();
   openMode = mode;
   handle = fileHandle;
   Name = fileName;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override void SetLength(long value) {
   Seek(0, SeekOrigin.End);
   MobileDeviceInterop.MobileDeviceNative.AFCFileRefSetFileSize((IntPtr)connection, (ulong)handle, (ulong)value);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  protected override void Dispose(bool disposing) {
   // Only the disposing path closes the handle, and zeroing it makes any later Dispose skip the
   // native close.
   if (disposing && handle != 0) {
    MobileDeviceInterop.MobileDeviceNative.AFCFileRefClose((IntPtr)connection, (ulong)handle);
    handle = 0;
   }

   base.Dispose(disposing);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override int Read(byte[] buffer, int offset, int count) {
   // Read accepts the modes CanRead reports, and Write rejects only ReadOnly, as CanWrite does.
   if (openMode != AccessMode.ReadWrite && openMode != AccessMode.ReadOnly && openMode != AccessMode.ReadAppend) {
    throw new InvalidOperationException(ResourceStrings.StringLookup.GetString(8536));
   }

   byte[] source;
   // With offset 0 the native call fills the caller's buffer directly; otherwise it reads into a
   // temporary count-sized array that is copied to buffer at offset afterwards.
   if (offset == 0) {
    source = buffer;
   } else {
    source = new byte[count];
   }

   // transferred goes in as the requested count and comes back as the number of bytes actually
   // read, which is also what Read copies and returns.
   uint transferred = (uint)count;
   int result = MobileDeviceInterop.MobileDeviceNative.AFCFileRefRead((IntPtr)connection, (ulong)handle, source, ref transferred);
   if (result != 0) {
    string error = owner.GetLastError();
    // If the owner has no error text, the numeric result stands in for it, and the raw code also
    // goes into the inner exception.
    if (string.IsNullOrEmpty(error) != false) {
     error = result.ToString();
    }

    string message = (ResourceStrings.StringLookup.GetString(8596) + error);
    throw new IOException(message, new Exception(result.ToString()));
   }

   if (source != buffer) {
    Buffer.BlockCopy(source, 0, buffer, offset, (int)transferred);
   }

   return (int)transferred;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override void Write(byte[] buffer, int offset, int count) {
   if (openMode == AccessMode.ReadOnly) {
    throw new InvalidOperationException(ResourceStrings.StringLookup.GetString(8646));
   }

   byte[] source;
   // With offset 0 the buffer is handed over as is, together with count; otherwise the slice
   // starting at offset is first copied into a new array.
   if (offset == 0) {
    source = buffer;
   } else {
    source = new byte[count];
    Buffer.BlockCopy(buffer, offset, source, 0, count);
   }

   int result = MobileDeviceInterop.MobileDeviceNative.AFCFileRefWrite((IntPtr)connection, (ulong)handle, source, (uint)count);
   if (result != 0) {
    string error = owner.GetLastError();
    if (string.IsNullOrEmpty(error) != false) {
     error = result.ToString();
    }

    string message = (ResourceStrings.StringLookup.GetString(8706) + error);
    throw new IOException(message, new Exception(result.ToString()));
   }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override long Seek(long offset, SeekOrigin origin) {
   // The origin is passed as its numeric SeekOrigin value, and the resulting position is read back
   // with a tell.
   MobileDeviceInterop.MobileDeviceNative.AFCFileRefSeek((IntPtr)connection, (ulong)handle, (ulong)offset, (uint)origin);
   return Position;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override void Flush() {
   MobileDeviceInterop.MobileDeviceNative.AFCFlushData((IntPtr)connection, (ulong)handle);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool WaitUntilReady() {
   // Tries the lock up to three times, sleeping 250 ms after each failure, so a false result takes
   // about 750 ms.
   for (int i = 0; i < 3; i++) {
    int result = MobileDeviceInterop.MobileDeviceNative.AFCFileRefLock((IntPtr)connection, (ulong)handle);
    if (result == 0) {
     return true;
    }

    Thread.Sleep(250);
   }

   return false;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool IsHealthy() {
   // Returns whether a native unlock call on the handle succeeded.
   int result = MobileDeviceInterop.MobileDeviceNative.AFCFileRefUnlock((IntPtr)connection, (ulong)handle);
   return result == 0;
  }

  public static DeviceFileStream Open(MileLia.IDeviceFileSystem fileSystem, string filePath) {
   // Opens the file read-only.
   return Open(fileSystem, filePath, AccessMode.ReadOnly);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static DeviceFileStream Open(MileLia.IDeviceFileSystem fileSystem, string filePath, AccessMode mode) {
   // Limits the reconnect below to a single attempt per Open call.
   bool retried = false;
   MileLia.FileSystemBase filesystem;
   ulong fileHandle;
   while (true) {
    filesystem = fileSystem as MileLia.FileSystemBase;
    fileHandle = 0;
    byte[] pathBytes = MobileDeviceInterop.MobileDeviceNative.ToUtf8Bytes(filePath);
    int lastError = 0;
    // Makes up to three open attempts; lastError keeps the code from the final one.
    for (int i = 0; i < 3; i++) {
     lastError = MobileDeviceInterop.MobileDeviceNative.AFCFileRefOpen((IntPtr)filesystem.GetSessionHandle(), pathBytes, (int)mode, ref fileHandle);
     if (lastError == 0) {
      break;
     }

     Thread.Sleep(250);
    }

    if (lastError == 0) {
     break;
    }

    string error = filesystem.GetLastError();
    string str = string.Format(ResourceStrings.StringLookup.GetString(8758), filePath);
    string message;
    if (string.IsNullOrEmpty(error)) {
     message = (str + lastError);
    } else {
     message = (str + error + ResourceStrings.StringLookup.GetString(8846) + lastError);
    }

    // Only result 7 leads to a reconnect, and only once. If Reconnect fails, a trace line is
    // written and the IOException is thrown. If it succeeds, the loop restarts with the session
    // handle the file system now returns.
    if (lastError == 7) {
     if (!retried) {
      retried = true;
      bool reconnected = filesystem.Reconnect();
      Trace.WriteLineIf(!reconnected, ResourceStrings.StringLookup.GetString(8880));
      if (reconnected) {
       continue;
      }
     }
    }

    throw new IOException(message, new Exception(lastError.ToString()));
   }

   // The stream's constructor reads the session handle from filesystem here, after any reconnect
   // has taken place.
   return new DeviceFileStream(filesystem as MileLia.FileSystemBase, filePath, fileHandle, mode);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static DeviceFileStream Create(MileLia.IDeviceFileSystem fileSystem, string filePath) {
   return Open(fileSystem, filePath, AccessMode.ReadOnly);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static DeviceFileStream OpenReadWrite(MileLia.IDeviceFileSystem fileSystem, string filePath) {
   return Open(fileSystem, filePath, AccessMode.ReadWrite);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static DeviceFileStream OpenWrite(MileLia.IDeviceFileSystem fileSystem, string filePath) {
   return Open(fileSystem, filePath, AccessMode.WriteOnly);
  }
 }
}
