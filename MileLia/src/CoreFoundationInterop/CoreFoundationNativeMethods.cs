/*
 * Declares P/Invoke bindings into the CoreFoundation library for property lists, data blobs, URLs
 * and strings, plus one managed helper that builds a constant string from ASCII text. Objects come
 * back as raw IntPtr handles, which callers thread from one call into the next: for example, a
 * string handle into CreateUrlWithFileSystemPath, or a CFData handle into
 * CreatePropertyListWithData. Handles from Create or Copy calls belong to the caller and are
 * balanced with Release.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CoreFoundationTypes;
using MileLia;
using MileLia.CFLib;

namespace CoreFoundationInterop;
internal class CoreFoundationNativeMethods
{
    /// <summary>
    /// Never assigned here, so it stays IntPtr.Zero; passed as an allocator, it selects
    /// CoreFoundation's default allocator.
    /// </summary>
    internal static IntPtr NullHandle;

    [DllImport("CoreFoundation.dll", EntryPoint = "CFPropertyListCreateWithData", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CreatePropertyListWithData(IntPtr allocator, IntPtr data, CFPropertyListMutabilityOptions options, ref CFPropertyListFormat format, ref IntPtr error);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFPropertyListCreateXMLData", CallingConvention = CallingConvention.Cdecl)]
    [Obsolete("该函式已经过时,请使用CFPropertyListCreateData 来替代")]
    internal static extern IntPtr CreatePropertyListXmlData(IntPtr allocator, IntPtr propertyList);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFPropertyListCreateData", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CreatePropertyListData(IntPtr allocator, IntPtr propertyList, CFPropertyListFormat format, uint options, IntPtr error);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFDataGetBytePtr", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr GetDataBytePointer(IntPtr data);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFDataGetLength", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetDataLength(IntPtr data);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFDataGetBytes", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void GetDataBytes(IntPtr data, TextRange range, byte[] buffer);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFDataCreateWithBytesNoCopy", CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern IntPtr CreateDataWithBytesNoCopy(IntPtr allocator, byte* bytes, int length, IntPtr bytesDeallocator);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFURLCreateDataAndPropertiesFromResource", CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool CreateUrlDataAndPropertiesFromResource(IntPtr allocator, IntPtr url, ref IntPtr resourceData, ref IntPtr properties, IntPtr desiredProperties, ref int errorCode);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFURLCreateWithFileSystemPath", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CreateUrlWithFileSystemPath(IntPtr allocator, IntPtr filePath, CFStringEncodingKind.UrlPathStyle pathStyle, bool isDirectory);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFRelease", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Release(IntPtr handle);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringCreateWithBytes", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CreateStringWithBytes(IntPtr allocator, byte[] bytes, ulong length, CFStringEnums.StringEncoding encoding, bool isExternalRepresentation);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringCreateWithBytesNoCopy", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CreateStringWithBytesNoCopy(IntPtr allocator, byte[] bytes, ulong length, CFStringEnums.StringEncoding encoding, bool isExternalRepresentation, IntPtr contentsDeallocator);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringFind", CallingConvention = CallingConvention.Cdecl)]
    internal static extern TextRange FindString(IntPtr text, IntPtr searchText, ushort compareOptions);

    [DllImport("CoreFoundation.dll", EntryPoint = "__CFStringMakeConstantString", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CreateConstantString(byte[] text);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringCreateWithCharacters", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CreateStringWithCharacters(IntPtr allocator, [MarshalAs(UnmanagedType.LPWStr)] string characters, int length);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFURLCopyAbsoluteURL", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CopyAbsoluteUrl(IntPtr url);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFStringCreateWithCString", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr CreateStringWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPArray)] byte[] text, uint encoding);

    [DllImport("CoreFoundation.dll", EntryPoint = "CFDataCreate", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CreateData(IntPtr allocator, IntPtr bytes, int length);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static IntPtr CreateAsciiConstantString(string value)
    {
        int length = value.Length;
        // The extra slot stays zero and terminates the C string; for "abc", four bytes are
        // produced, with the last being 0.
        byte[] bytes = new byte[length + 1];

        // ASCII yields one byte per char, so value.Length bytes fill everything but the
        // terminator; non-ASCII chars become '?'.
        Encoding.ASCII.GetBytes(value, 0, value.Length, bytes, 0);
        return CreateConstantString(bytes);
    }
}
