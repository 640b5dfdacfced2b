/*
 * Declares the native entry points of iTunesMobileDevice.dll, CoreFoundation.dll and ws2_32.dll,
 * and wraps a few of them in helpers that turn managed strings into the byte forms the native side
 * takes and turn native results back into strings. Strings bound for native calls pass through
 * ToNullTerminatedUtf8, then either go straight in as byte-array paths or become CoreFoundation
 * strings through MakeCFString. Native results come back as raw pointers that are read with
 * Marshal or CFConverter and released with CoreFoundationNativeMethods.Release once copied.
 * GetErrorMessage turns a status code into text by trying GetErrorText first and a fixed table of
 * resource strings second. The class keeps no state of its own. Defining TRACE keeps the
 * Trace.WriteLine call in GetErrorText compiled in, since Trace methods are conditional on that
 * symbol.
 */
#define TRACE
using System;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CoreFoundationInterop;
using MileLia.CFLib;

namespace MobileDeviceInterop
{
	internal class MobileDeviceNative
	{
		/// <summary>
		/// Every iTunesMobileDevice.dll import uses Cdecl, so the caller cleans the stack; a
		/// convention that does not match the export corrupts the stack on 32-bit builds. Most of
		/// them return an int status, and ReadDirectoryEntry in this class treats zero as success.
		/// </summary>
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDevicePair(IntPtr device);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceRelease(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceRetain(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceConnect(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceDisconnect(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDeviceCopyDeviceIdentifier(IntPtr device);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceStopSession(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceStartSession(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceUnpair(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceDeactivate(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceStartService(IntPtr device, IntPtr serviceName, ref IntPtr handle, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceLookupApplications(IntPtr dev, IntPtr dict, ref IntPtr res);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public unsafe static extern int AMDServiceConnectionSend(IntPtr serviceConnect, byte* data, int size);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public unsafe static extern int AMDServiceConnectionReceive(IntPtr serviceConnect, byte* buffer, int size);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceSecureStartService(IntPtr device, IntPtr serviceName, IntPtr unknown, ref IntPtr handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDServiceConnectionGetSocket(IntPtr handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDServiceConnectionGetSecureIOContext(IntPtr handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCConnectionSetSecureContext(IntPtr conn, IntPtr sslContext);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDeviceCopyValue(IntPtr dev, IntPtr domain, IntPtr key);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceSetValue(IntPtr dev, IntPtr domain, IntPtr key, IntPtr val);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceRemoveValue(IntPtr dev, IntPtr domain, IntPtr key);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceTransferApplication(IntPtr socket, IntPtr path, IntPtr dictionary, TransferOptions callback, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceInstallApplication(IntPtr socket, IntPtr path, IntPtr dictionary, ApplicationOptions callback, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceSecureTransferPath(IntPtr zero, IntPtr device, IntPtr url, IntPtr options, ApplicationOptions callback, IntPtr cbArg);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceLookupApplicationArchives(IntPtr dev, IntPtr dict, ref IntPtr res);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceUninstallApplication(IntPtr socket, IntPtr path, IntPtr dict, IntPtr unknown, IntPtr unknown1);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceNotificationSubscribe(MileLia.EventHandler.DeviceNotificationCallback callback, uint unused, uint unused2, IntPtr dn_unknown3, ref IntPtr am_device_notification);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceNotificationUnsubscribe(IntPtr am_device_notification);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceEnterRecovery(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern int AFCDirectoryOpen(IntPtr afc, [MarshalAs(UnmanagedType.LPArray)] byte[] path, ref IntPtr handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCDirectoryRead(IntPtr afc, IntPtr f, ref IntPtr name);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCDirectoryClose(IntPtr conn, IntPtr d);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMRestoreRegisterForDeviceNotifications(NotificationHandle dfu_connect_callback, NotificationHandle recovery_connect_callback, NotificationHandle dfu_disconnect_callback, NotificationHandle recovery_disconnect_callback, uint unknown0, IntPtr user_info);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCConnectionOpen(IntPtr afcsocket, uint unknown, ref IntPtr handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCConnectionClose(IntPtr conn);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCGetFileInfo(IntPtr conn, [MarshalAs(UnmanagedType.LPArray)] byte[] path, ref IntPtr res, ref uint got);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileInfoOpen(IntPtr afc, [MarshalAs(UnmanagedType.LPArray)] byte[] path, ref IntPtr res);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCKeyValueRead(IntPtr dict, ref IntPtr key, ref IntPtr val);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCKeyValueClose(IntPtr dict);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCLinkPath(IntPtr conn, int link, int unknown, [MarshalAs(UnmanagedType.LPArray)] byte[] target, [MarshalAs(UnmanagedType.LPArray)] byte[] source);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCRemovePath(IntPtr afc, [MarshalAs(UnmanagedType.LPArray)] byte[] path);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCRenamePath(IntPtr conn, [MarshalAs(UnmanagedType.LPArray)] byte[] from, [MarshalAs(UnmanagedType.LPArray)] byte[] to);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefOpen(IntPtr conn, [MarshalAs(UnmanagedType.LPArray)] byte[] path, long flags, ref ulong handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefClose(IntPtr afc, ulong handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefLock(IntPtr conn, ulong handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefUnlock(IntPtr conn, ulong handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefRead(IntPtr conn, ulong handle, byte[] data, ref uint size);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefWrite(IntPtr conn, ulong handle, byte[] data, uint sz);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFlushData(IntPtr conn, ulong handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefSeek(IntPtr conn, ulong handle, ulong position, uint flags);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefTell(IntPtr conn, ulong handle, ref ulong position);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCFileRefSetFileSize(IntPtr conn, ulong handle, ulong offset);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCDirectoryCreate(IntPtr conn, [MarshalAs(UnmanagedType.LPArray)] byte[] dirname);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceGetConnectionID(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCConnectionGetSocketBlockSize(IntPtr conn);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMRecoveryModeDeviceCopyIMEI(IntPtr device);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMRecoveryModeDeviceCopySerialNumber(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMRecoveryModeDeviceGetLocationID(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMRecoveryModeDeviceGetProductID(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMRecoveryModeDeviceGetProductType(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMRecoveryModeGetSoftwareBuildVersion(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMRecoveryModeDeviceGetTypeID(IntPtr device);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMRecoveryModeDeviceSetAutoBoot(IntPtr dev, byte state);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMRecoveryModeDeviceReboot(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceArchiveApplication(IntPtr socket, IntPtr path, IntPtr dictionary, ApplicationOptions callback, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceRemoveApplicationArchive(IntPtr socket, IntPtr path, IntPtr dictionary, ApplicationOptions callback, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceRestoreApplication(IntPtr socket, IntPtr path, IntPtr dictionary, ApplicationOptions callback, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceUpgradeApplication(IntPtr socket, IntPtr path, IntPtr dictionary, ApplicationOptions callback, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceTransferPath(IntPtr socket, IntPtr path, IntPtr dictionary, ApplicationOptions callback, IntPtr unknown);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceCreateHouseArrestService(IntPtr dev, IntPtr domain, IntPtr user_info, IntPtr handle);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDCopyArrayOfDevicesMatchingQuery(IntPtr query, IntPtr unknown, ref IntPtr detected_dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDPostNotification(IntPtr sock, IntPtr notification, IntPtr userinfo);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDObserveNotification(IntPtr socket, IntPtr f);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int USBMuxConnectByPort(int device_id, ushort port, ref int connfd);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		public static extern bool AFCConnectionIsValid(IntPtr conn);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AFCCopyErrorString(int ret);
		/// <summary>
		/// GetErrorText converts this result with CFConverter and then releases it.
		/// </summary>
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDCopyErrorText(int code);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AFCOperationCreateGetFileInfo(IntPtr allocator, IntPtr path, IntPtr context);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AFCOperationCreateGetFileHash(IntPtr allocator, IntPtr path, IntPtr context);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AFCOperationCreateGetFileHashWithRange(IntPtr allocator, IntPtr path, IntPtr convert, IntPtr context, long offset, IntPtr size, IntPtr unknow2);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AFCOperationGetContext(IntPtr context);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCConnectionGetIOTimeout(IntPtr conn);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCConnectionProcessOperation(IntPtr conn, IntPtr operation, int unknow);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCOperationGetResultStatus(IntPtr operation);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AFCOperationGetResultObject(IntPtr operation);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AFCConnectionCopyLastErrorInfo(IntPtr conn);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceActivate(IntPtr dev, IntPtr activation);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceGetInterfaceType(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDeviceGetUserInfo(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDCopySystemBonjourUniqueID();
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceGetWirelessBuddyFlags(IntPtr dev, ref int wifiFlags);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceSetWirelessBuddyFlags(IntPtr dev, int wifiFlags);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceIsPaired(IntPtr dev);
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMDeviceValidatePairing(IntPtr dev);
		/// <summary>
		/// Binds the same AMDeviceCopyValue export as the earlier overload, but lets the domain be
		/// given as a number; CopyDeviceValueString passes 0.
		/// </summary>
		[DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDeviceCopyValue(IntPtr dev, uint unknown, IntPtr cfstr);
		/// <summary>
		/// The ws2_32 imports use StdCall, the Winsock convention. SetLastError keeps the error
		/// after a failed call available to Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("ws2_32.dll", EntryPoint = "closesocket", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern int Closesocket(IntPtr handle);
		[DllImport("ws2_32.dll", EntryPoint = "closesocket", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern int Closesocket(int handle);
		[DllImport("ws2_32.dll", EntryPoint = "recv", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern int Recv(IntPtr handle, byte[] buffer, int len, SocketFlags flags);
		/// <summary>
		/// Converts host to network byte order, which is big-endian; on little-endian x86 the bytes
		/// are reversed, so 1 becomes 16777216.
		/// </summary>
		[DllImport("ws2_32.dll", EntryPoint = "htonl", CallingConvention = CallingConvention.StdCall)]
		public static extern uint Htonl(int x);
		/// <summary>
		/// Inverse of Htonl for 32-bit values already in network order.
		/// </summary>
		[DllImport("ws2_32.dll", EntryPoint = "ntohl", CallingConvention = CallingConvention.StdCall)]
		public static extern uint Ntohl(uint x);
		/// <summary>
		/// The 16-bit form, as used for port numbers; on little-endian hosts 1 becomes 256.
		/// </summary>
		[DllImport("ws2_32.dll", EntryPoint = "htons", CallingConvention = CallingConvention.StdCall)]
		public static extern ushort Htons(ushort x);
		/// <summary>
		/// These overloads give no CallingConvention, so DllImport's default Winapi applies, which
		/// is StdCall on Windows, the same as the explicit imports above.
		/// </summary>
		[DllImport("ws2_32.dll", EntryPoint = "recv", SetLastError = true)]
		public unsafe static extern int Recv(IntPtr s, byte* buf, int len, SocketFlags flags);
		[DllImport("ws2_32.dll", EntryPoint = "recv", SetLastError = true)]
		public unsafe static extern int Recv(int s, byte* buf, int len, SocketFlags flags);
		[DllImport("ws2_32.dll", EntryPoint = "send", SetLastError = true)]
		public unsafe static extern int Send(IntPtr s, byte* buf, int len, SocketFlags flags);
		[DllImport("ws2_32.dll", EntryPoint = "send", SetLastError = true)]
		public unsafe static extern int Send(int s, byte* buf, int len, SocketFlags flags);
		/// <summary>
		/// addrlen must hold the size of the address buffer on entry, 16 for SockAddrData, and
		/// holds the written length on return. The result is the new socket as an int, or -1 on
		/// failure.
		/// </summary>
		[DllImport("ws2_32.dll", EntryPoint = "accept", SetLastError = true)]
		public static extern int Accept([In] int s, ref MobileDeviceNative.SockAddrData addr, [In][Out] ref int addrlen);
		/// <summary>
		/// Takes the bytes as a C string, so the array must end in a zero byte; MakeCFString
		/// supplies one built by ToNullTerminatedUtf8.
		/// </summary>
		[DllImport("CoreFoundation.dll", EntryPoint = "__CFStringMakeConstantString", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr CFStringMakeConstantString(byte[] cStr);

		/// <summary>
		/// Reads the next entry name from an open AFC directory. The native status is returned
		/// unchanged. On any nonzero status, and at the end where no entry comes back, name is set to
		/// null and the entry pointer is not read.
		/// On success, bytes are copied up to the first zero and decoded as UTF-8. An entry whose
		/// first byte is zero therefore gives an empty string, not null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int ReadDirectoryEntry(IntPtr conn, IntPtr dir, ref string name)
		{
			int num;
			IntPtr entry = IntPtr.Zero;
			num = MobileDeviceNative.AFCDirectoryRead(conn, dir, ref entry);
			if (num == 0 && entry != IntPtr.Zero)
			{
				ArrayList arrayList = new ArrayList();
				int offset = 0;
				// The scan has no length limit and stops only at a zero byte, so entry must point
				// to terminated memory. Example: bytes 0x66 0x6F 0x6F 0x00 collect three bytes and
				// give the name "foo".
				for (;;)
				{
					byte b = Marshal.ReadByte(entry, offset);
					if (b == 0)
					{
						break;
					}
					arrayList.Add(b);
					offset++;
				}
				// ToArray(typeof(byte)) unboxes the collected bytes into a byte array; decoding
				// happens only after the whole run is collected, so a multi-byte UTF-8 character
				// is never split.
				name = Encoding.UTF8.GetString((byte[])arrayList.ToArray(typeof(byte)));
			}
			else
			{
				name = null;
			}
			return num;
		}

		/// <summary>
		/// Encodes path as zero-terminated UTF-8 so AFCDirectoryOpen receives a proper C string,
		/// and returns the native status unchanged. A null path throws from the encoder before any
		/// native call. The handle written back is the dir argument ReadDirectoryEntry takes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int OpenDirectory(IntPtr conn, string path, ref IntPtr handle)
		{
			return MobileDeviceNative.AFCDirectoryOpen(conn, MobileDeviceNative.ToNullTerminatedUtf8(path), ref handle);
		}

		/// <summary>
		/// Returns the text of one device value looked up by key, or an empty string when the
		/// native call gives a zero pointer or a zero length.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string CopyDeviceValueString(IntPtr device, string key)
		{
			// The key CFString from MakeCFString is not released here.
			IntPtr value = MobileDeviceNative.AMDeviceCopyValue(device, 0U, MobileDeviceNative.MakeCFString(key));
			string result = string.Empty;
			if (value != IntPtr.Zero)
			{
				// Reads a one-byte length at offset 8 and the text from offset 9, the same layout
				// EncodePacket writes and DecodePacketString reads, so at most 255 bytes are
				// taken. Example: a length byte of 5 copies the bytes at offsets 9 to 13.
				byte length = Marshal.ReadByte(value, 8);
				if (length > 0)
				{
					// PtrToStringAnsi decodes with the system ANSI code page, unlike
					// DecodePacketString, which uses UTF-8, so non-ASCII bytes can come out
					// differently here.
					result = Marshal.PtrToStringAnsi(new IntPtr(value.ToInt64() + 9L), length);
				}
				// Released only after the text has been copied into a managed string, so nothing
				// reads the native memory afterwards.
				CoreFoundationNativeMethods.Release(value);
			}
			return result;
		}

		/// <summary>
		/// Returns true only when the library named by one resource string loads and exports the
		/// symbol named by another. The check makes no call into the library itself, so it can run
		/// before any import in this class is bound.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsLibraryAvailable()
		{
			IntPtr library = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(4232));
			return library != IntPtr.Zero && CFConverter.GetProcAddress(library, ResourceStrings.StringLookup.GetString(32318)) != IntPtr.Zero;
		}

		/// <summary>
		/// Asks the native side for text for code and converts it with CFConverter. The as-cast
		/// yields null when the object is not a string, so callers can get null as well as an empty
		/// string; GetErrorMessage handles both through IsNullOrEmpty. Any exception is written to
		/// the trace output with a resource-string prefix and not rethrown, and whatever text was
		/// gathered by then is returned.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetErrorText(int code)
		{
			string text = string.Empty;
			try
			{
				IntPtr errorText = MobileDeviceNative.AMDCopyErrorText(code);
				if (errorText != IntPtr.Zero)
				{
					text = (CFConverter.FromCFObject(errorText) as string);
					// Release follows the conversion, so the returned managed string no longer
					// depends on the native object.
					CoreFoundationNativeMethods.Release(errorText);
					errorText = IntPtr.Zero;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ResourceStrings.StringLookup.GetString(32370) + ex);
			}
			return text;
		}

		/// <summary>
		/// Positive codes return the default resource string at once, without asking the native
		/// side. Zero and negative codes try native text first and, when that is null or empty, a
		/// fixed table. A code outside the table with no native text returns what GetErrorText
		/// gave, empty or null, not the default, because the default has already been overwritten.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetErrorMessage(int code)
		{
			string text = ResourceStrings.StringLookup.GetString(32426);
			if (code > 0)
			{
				return text;
			}
			text = MobileDeviceNative.GetErrorText(code);
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
			// The cases cover consecutive codes from -402653183 to -402653053. Example: -402653180
			// with no native text selects resource string 32646, while -402653052 matches no case
			// and keeps the earlier text.
			switch (code)
			{
			case -402653183:
				text = ResourceStrings.StringLookup.GetString(32522);
				break;
			case -402653182:
				text = ResourceStrings.StringLookup.GetString(32562);
				break;
			case -402653181:
				text = ResourceStrings.StringLookup.GetString(32602);
				break;
			case -402653180:
				text = ResourceStrings.StringLookup.GetString(32646);
				break;
			case -402653179:
				text = ResourceStrings.StringLookup.GetString(32676);
				break;
			case -402653178:
				text = ResourceStrings.StringLookup.GetString(32708);
				break;
			case -402653177:
				text = ResourceStrings.StringLookup.GetString(32756);
				break;
			case -402653176:
				text = ResourceStrings.StringLookup.GetString(32808);
				break;
			case -402653175:
				text = ResourceStrings.StringLookup.GetString(32846);
				break;
			case -402653174:
				text = ResourceStrings.StringLookup.GetString(32890);
				break;
			case -402653173:
				text = ResourceStrings.StringLookup.GetString(32932);
				break;
			case -402653172:
				text = ResourceStrings.StringLookup.GetString(32978);
				break;
			case -402653171:
				text = ResourceStrings.StringLookup.GetString(33014);
				break;
			case -402653170:
				text = ResourceStrings.StringLookup.GetString(33050);
				break;
			case -402653169:
				text = ResourceStrings.StringLookup.GetString(33078);
				break;
			case -402653168:
				text = ResourceStrings.StringLookup.GetString(33122);
				break;
			case -402653167:
				text = ResourceStrings.StringLookup.GetString(33164);
				break;
			case -402653166:
				text = ResourceStrings.StringLookup.GetString(33194);
				break;
			case -402653165:
				text = ResourceStrings.StringLookup.GetString(33228);
				break;
			case -402653164:
				text = ResourceStrings.StringLookup.GetString(33280);
				break;
			case -402653163:
				text = ResourceStrings.StringLookup.GetString(33322);
				break;
			case -402653162:
				text = ResourceStrings.StringLookup.GetString(33368);
				break;
			case -402653161:
				text = ResourceStrings.StringLookup.GetString(33416);
				break;
			case -402653160:
				text = ResourceStrings.StringLookup.GetString(33464);
				break;
			case -402653159:
				text = ResourceStrings.StringLookup.GetString(33518);
				break;
			case -402653158:
				text = ResourceStrings.StringLookup.GetString(33568);
				break;
			case -402653157:
				text = ResourceStrings.StringLookup.GetString(33624);
				break;
			case -402653156:
				text = ResourceStrings.StringLookup.GetString(33672);
				break;
			case -402653155:
				text = ResourceStrings.StringLookup.GetString(33720);
				break;
			case -402653154:
				text = ResourceStrings.StringLookup.GetString(33768);
				break;
			case -402653153:
				text = ResourceStrings.StringLookup.GetString(33820);
				break;
			case -402653152:
				text = ResourceStrings.StringLookup.GetString(33874);
				break;
			case -402653151:
				text = ResourceStrings.StringLookup.GetString(33928);
				break;
			case -402653150:
				text = ResourceStrings.StringLookup.GetString(33978);
				break;
			case -402653149:
				text = ResourceStrings.StringLookup.GetString(34028);
				break;
			case -402653148:
				text = ResourceStrings.StringLookup.GetString(34078);
				break;
			case -402653147:
				text = ResourceStrings.StringLookup.GetString(34128);
				break;
			case -402653146:
				text = ResourceStrings.StringLookup.GetString(34184);
				break;
			case -402653145:
				text = ResourceStrings.StringLookup.GetString(34252);
				break;
			case -402653144:
				text = ResourceStrings.StringLookup.GetString(34320);
				break;
			case -402653143:
				text = ResourceStrings.StringLookup.GetString(34362);
				break;
			case -402653142:
				text = ResourceStrings.StringLookup.GetString(34412);
				break;
			case -402653141:
				text = ResourceStrings.StringLookup.GetString(34448);
				break;
			case -402653140:
				text = ResourceStrings.StringLookup.GetString(34490);
				break;
			case -402653139:
				text = ResourceStrings.StringLookup.GetString(34556);
				break;
			case -402653138:
				text = ResourceStrings.StringLookup.GetString(34600);
				break;
			case -402653137:
				text = ResourceStrings.StringLookup.GetString(34650);
				break;
			case -402653136:
				text = ResourceStrings.StringLookup.GetString(34700);
				break;
			case -402653135:
				text = ResourceStrings.StringLookup.GetString(34754);
				break;
			case -402653134:
				text = ResourceStrings.StringLookup.GetString(34800);
				break;
			case -402653133:
				text = ResourceStrings.StringLookup.GetString(34846);
				break;
			case -402653132:
				text = ResourceStrings.StringLookup.GetString(34900);
				break;
			case -402653131:
				text = ResourceStrings.StringLookup.GetString(34948);
				break;
			case -402653130:
				text = ResourceStrings.StringLookup.GetString(34976);
				break;
			case -402653129:
				text = ResourceStrings.StringLookup.GetString(35052);
				break;
			case -402653128:
				text = ResourceStrings.StringLookup.GetString(35116);
				break;
			case -402653127:
				text = ResourceStrings.StringLookup.GetString(35194);
				break;
			case -402653126:
				text = ResourceStrings.StringLookup.GetString(35264);
				break;
			case -402653125:
				text = ResourceStrings.StringLookup.GetString(35344);
				break;
			case -402653124:
				text = ResourceStrings.StringLookup.GetString(35414);
				break;
			case -402653123:
				text = ResourceStrings.StringLookup.GetString(35484);
				break;
			case -402653122:
				text = ResourceStrings.StringLookup.GetString(35552);
				break;
			case -402653121:
				text = ResourceStrings.StringLookup.GetString(35646);
				break;
			case -402653120:
				text = ResourceStrings.StringLookup.GetString(35734);
				break;
			case -402653119:
				text = ResourceStrings.StringLookup.GetString(35812);
				break;
			case -402653118:
				text = ResourceStrings.StringLookup.GetString(35880);
				break;
			case -402653117:
				text = ResourceStrings.StringLookup.GetString(35940);
				break;
			case -402653116:
				text = ResourceStrings.StringLookup.GetString(36006);
				break;
			case -402653115:
				text = ResourceStrings.StringLookup.GetString(36084);
				break;
			case -402653114:
				text = ResourceStrings.StringLookup.GetString(36116);
				break;
			case -402653113:
				text = ResourceStrings.StringLookup.GetString(36184);
				break;
			case -402653112:
				text = ResourceStrings.StringLookup.GetString(36246);
				break;
			case -402653111:
				text = ResourceStrings.StringLookup.GetString(36312);
				break;
			case -402653110:
				text = ResourceStrings.StringLookup.GetString(36376);
				break;
			case -402653109:
				text = ResourceStrings.StringLookup.GetString(36436);
				break;
			case -402653108:
				text = ResourceStrings.StringLookup.GetString(36504);
				break;
			case -402653107:
				text = ResourceStrings.StringLookup.GetString(36572);
				break;
			case -402653106:
				text = ResourceStrings.StringLookup.GetString(36628);
				break;
			case -402653105:
				text = ResourceStrings.StringLookup.GetString(36682);
				break;
			case -402653104:
				text = ResourceStrings.StringLookup.GetString(36740);
				break;
			case -402653103:
				text = ResourceStrings.StringLookup.GetString(36808);
				break;
			case -402653102:
				text = ResourceStrings.StringLookup.GetString(36876);
				break;
			case -402653101:
				text = ResourceStrings.StringLookup.GetString(36932);
				break;
			case -402653100:
				text = ResourceStrings.StringLookup.GetString(36994);
				break;
			case -402653099:
				text = ResourceStrings.StringLookup.GetString(37060);
				break;
			case -402653098:
				text = ResourceStrings.StringLookup.GetString(37138);
				break;
			case -402653097:
				text = ResourceStrings.StringLookup.GetString(37198);
				break;
			case -402653096:
				text = ResourceStrings.StringLookup.GetString(37246);
				break;
			case -402653095:
				text = ResourceStrings.StringLookup.GetString(37320);
				break;
			case -402653094:
				text = ResourceStrings.StringLookup.GetString(37396);
				break;
			case -402653093:
				text = ResourceStrings.StringLookup.GetString(37448);
				break;
			case -402653092:
				text = ResourceStrings.StringLookup.GetString(37494);
				break;
			case -402653091:
				text = ResourceStrings.StringLookup.GetString(37550);
				break;
			case -402653090:
				text = ResourceStrings.StringLookup.GetString(37606);
				break;
			case -402653089:
				text = ResourceStrings.StringLookup.GetString(37664);
				break;
			case -402653088:
				text = ResourceStrings.StringLookup.GetString(37732);
				break;
			case -402653087:
				text = ResourceStrings.StringLookup.GetString(37794);
				break;
			case -402653086:
				text = ResourceStrings.StringLookup.GetString(37858);
				break;
			case -402653085:
				text = ResourceStrings.StringLookup.GetString(37914);
				break;
			case -402653084:
				text = ResourceStrings.StringLookup.GetString(37970);
				break;
			case -402653083:
				text = ResourceStrings.StringLookup.GetString(38020);
				break;
			case -402653082:
				text = ResourceStrings.StringLookup.GetString(38062);
				break;
			case -402653081:
				text = ResourceStrings.StringLookup.GetString(38112);
				break;
			case -402653080:
				text = ResourceStrings.StringLookup.GetString(38156);
				break;
			case -402653079:
				text = ResourceStrings.StringLookup.GetString(38218);
				break;
			case -402653078:
				text = ResourceStrings.StringLookup.GetString(38276);
				break;
			case -402653077:
				text = ResourceStrings.StringLookup.GetString(38322);
				break;
			case -402653076:
				text = ResourceStrings.StringLookup.GetString(38364);
				break;
			case -402653075:
				text = ResourceStrings.StringLookup.GetString(38416);
				break;
			case -402653074:
				text = ResourceStrings.StringLookup.GetString(38506);
				break;
			case -402653073:
				text = ResourceStrings.StringLookup.GetString(38598);
				break;
			case -402653072:
				text = ResourceStrings.StringLookup.GetString(38678);
				break;
			case -402653071:
				text = ResourceStrings.StringLookup.GetString(38758);
				break;
			case -402653070:
				text = ResourceStrings.StringLookup.GetString(38842);
				break;
			case -402653069:
				text = ResourceStrings.StringLookup.GetString(38918);
				break;
			case -402653068:
				text = ResourceStrings.StringLookup.GetString(38996);
				break;
			case -402653067:
				text = ResourceStrings.StringLookup.GetString(39076);
				break;
			case -402653066:
				text = ResourceStrings.StringLookup.GetString(39158);
				break;
			case -402653065:
				text = ResourceStrings.StringLookup.GetString(39238);
				break;
			case -402653064:
				text = ResourceStrings.StringLookup.GetString(39326);
				break;
			case -402653063:
				text = ResourceStrings.StringLookup.GetString(39398);
				break;
			case -402653062:
				text = ResourceStrings.StringLookup.GetString(39486);
				break;
			case -402653061:
				text = ResourceStrings.StringLookup.GetString(39580);
				break;
			case -402653060:
				text = ResourceStrings.StringLookup.GetString(39674);
				break;
			case -402653059:
				text = ResourceStrings.StringLookup.GetString(39760);
				break;
			case -402653058:
				text = ResourceStrings.StringLookup.GetString(39806);
				break;
			case -402653057:
				text = ResourceStrings.StringLookup.GetString(39860);
				break;
			case -402653056:
				text = ResourceStrings.StringLookup.GetString(39916);
				break;
			case -402653055:
				text = ResourceStrings.StringLookup.GetString(39976);
				break;
			case -402653054:
				text = ResourceStrings.StringLookup.GetString(40022);
				break;
			case -402653053:
				text = ResourceStrings.StringLookup.GetString(40078);
				break;
			}
			return text;
		}

		/// <summary>
		/// Builds a CoreFoundation string, such as the key in CopyDeviceValueString, from value
		/// encoded as zero-terminated UTF-8, because the native function reads a C string. A null
		/// value throws from the encoder.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static IntPtr MakeCFString(string value)
		{
			return MobileDeviceNative.CFStringMakeConstantString(MobileDeviceNative.ToNullTerminatedUtf8(value));
		}

		/// <summary>
		/// Reverses EncodePacket: it takes the length from byte 8 and decodes that many UTF-8 bytes
		/// from byte 9, so the trailing zero is left out and the "abc" packet gives "abc" again.
		/// Header bytes 0 to 7 are not checked. A packet shorter than 9 bytes throws
		/// IndexOutOfRangeException, and a length byte that runs past the end throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string DecodePacketString(byte[] packet)
		{
			return Encoding.UTF8.GetString(packet, 9, (int)packet[8]);
		}

		/// <summary>
		/// Layout: the length is stored in byte 8 and the UTF-8 text starts at byte 9. Bytes 4 to 6
		/// are fixed values, and every other header byte stays zero. The buffer is 10 bytes longer
		/// than the string's UTF-8 bytes, so one zero byte follows the text. Example: "abc" gives 13
		/// bytes, with byte 8 = 3, bytes 9 to 11 = the text and byte 12 = 0. The length is a single
		/// byte, so it wraps for text longer than 255 bytes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static byte[] EncodePacket(string value)
		{
			// count is a byte count, not a character count: "é" gives 2, so byte 8 holds 2 and the
			// buffer is 12 bytes.
			int count = Encoding.UTF8.GetByteCount(value);
			byte[] array = new byte[count + 10];
			array[4] = 140;
			array[5] = 7;
			array[6] = 1;
			array[8] = (byte)count;
			Encoding.UTF8.GetBytes(value, 0, value.Length, array, 9);
			return array;
		}

		/// <summary>
		/// The extra byte stays at its zero default and acts as the terminator. Example: "ab" gives
		/// 61 62 00, and "" gives a single zero byte. A null value throws ArgumentNullException
		/// from GetByteCount, and an embedded '\0' is kept, so native readers stop there.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static byte[] ToNullTerminatedUtf8(string value)
		{
			byte[] array = new byte[Encoding.UTF8.GetByteCount(value) + 1];
			Encoding.UTF8.GetBytes(value, 0, value.Length, array, 0);
			return array;
		}

		/// <summary>
		/// Scans to the first zero byte to find the length, then copies and decodes that many bytes
		/// as UTF-8; a pointer at a zero byte gives an empty string. ptr must point to readable
		/// memory that ends in a zero byte, since a zero pointer is not handled separately.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string PtrToUtf8String(IntPtr ptr)
		{
			int num = 0;
			while (Marshal.ReadByte(ptr, num) != 0)
			{
				num++;
			}
			if (num == 0)
			{
				return "";
			}
			byte[] array = new byte[num];
			Marshal.Copy(ptr, array, 0, num);
			return Encoding.UTF8.GetString(array);
		}

		/// <summary>
		/// Gives the same bytes as ToNullTerminatedUtf8 for any non-null string, as the appended
		/// "\0" encodes to one zero byte. For null, concatenation treats the value as empty, so the
		/// result is a single zero byte instead of an exception.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static byte[] ToUtf8Bytes(string value)
		{
			return Encoding.UTF8.GetBytes(value + "\0");
		}

		/// <summary>
		/// Size = 16 fixes the struct at 16 bytes, the length an IPv4 sockaddr has and the value to
		/// pass as addrlen to Accept. Family takes offsets 0 to 1, Port 2 to 3, and Payload 4 to
		/// 15.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 16)]
		public struct SockAddrData
		{
			public short Family;

			/// <summary>
			/// Winsock keeps this field in network byte order, so a host-order port needs Htons
			/// before it is compared with this field.
			/// </summary>
			public ushort Port;

			/// <summary>
			/// FlowInfo takes offsets 4 to 7, Octets 8 to 11 and Ports 12 to 15, with no padding,
			/// since each part starts on a four-byte boundary.
			/// </summary>
			public MobileDeviceNative.SockAddrData.SockAddrPayload Payload;

			public struct SockAddrPayload
			{
				public uint FlowInfo;

				public MobileDeviceNative.SockAddrData.SockAddrPayload.AddressOctets Octets;

				public MobileDeviceNative.SockAddrData.SockAddrPayload.PortPair Ports;

				/// <summary>
				/// Four single bytes kept in memory order at struct offsets 8 to 11, so reading
				/// them needs no byte-order conversion.
				/// </summary>
				public struct AddressOctets
				{
					public byte First;

					public byte Second;

					public byte Third;

					public byte Fourth;
				}

				/// <summary>
				/// Two 16-bit values at struct offsets 12 to 13 and 14 to 15, read in host order as
				/// declared; any conversion from network order is left to the caller.
				/// </summary>
				public struct PortPair
				{
					public ushort Major;

					public ushort Minor;
				}
			}
		}
	}
}
