/*
 * Converts managed values to CoreFoundation objects and back through P/Invoke, and builds
 * property-list reading and writing on top of that conversion. Writing starts with ToCFObject,
 * which recurses through lists and dictionaries, then calls
 * CoreFoundationNativeMethods.CreatePropertyListData and ends in a byte array, a string or a file.
 * Reading wraps bytes or a stream in a CFData, parses it with CreatePropertyListWithData, and
 * walks the result with FromCFObject. The only shared state is seven lazily resolved pointers to
 * exported CoreFoundation constants, which the static constructor zeroes. Methods that serialize a
 * CoreFoundation list release it, while the handles returned by the stream and file loaders belong
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using CoreFoundationInterop;
using CoreFoundationTypes;
namespace MileLia.CFLib
{
    /// <summary>
    /// All members are static, so the class carries no per-instance state; every conversion works
    /// only on its arguments and the cached constant pointers.
    /// </summary>
    public class CFConverter
    {
        /// <summary>
        /// Cached pointer to the boolean true object, filled on the first read of kCFBooleanTrue;
        /// IntPtr.Zero means not yet resolved, which is also the value ResetHandles writes back.
        /// </summary>
        private static IntPtr _kCFBooleanTrue;
        private static IntPtr _kCFBooleanFalse;
        private static IntPtr _kCFAllocatorSystemDefault;
        /// <summary>
        /// Unlike the boolean and allocator fields, the three callback fields cache the address of
        /// an exported structure rather than a value read from it; see kCFTypeArrayCallBacks.
        /// </summary>
        private static IntPtr _kCFTypeArrayCallBacks;
        private static IntPtr _kCFTypeDictionaryKeyCallBacks;
        private static IntPtr _kCFTypeDictionaryValueCallBacks;
        private static IntPtr _kCFAllocatorNull;

        /// <summary>
        /// Each CoreFoundation import binds by entry-point name in CoreFoundation.dll with the
        /// cdecl convention; int carries counts and lengths and IntPtr carries object references,
        /// so ownership of a returned reference follows CoreFoundation's create and copy rules.
        /// </summary>
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CFArrayAppendValue(IntPtr theArray, IntPtr value);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDictionaryCreate(IntPtr allocator,[MarshalAs(UnmanagedType.LPArray)] IntPtr[] keys,[MarshalAs(UnmanagedType.LPArray)] IntPtr[] values, int numValues, IntPtr keyCallBacks, IntPtr valueCallBacks);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFArrayCreateMutable(IntPtr allocator, int capacity, IntPtr callBacks);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, int capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CFDictionaryAddValue(IntPtr theDict, IntPtr key, IntPtr value);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFNumberCreate(IntPtr allocator, int theType, IntPtr ptr);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFTimeZoneCopySystem();
        /// <summary>
        /// Returns a CoreFoundation absolute time, a count of seconds as a double, for the
        /// broken-down date interpreted in timeZone; ToCFObject feeds it the system time zone.
        /// </summary>
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern double CFGregorianDateGetAbsoluteTime([MarshalAs(UnmanagedType.Struct)] CFGregorianDate date, IntPtr timeZone);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDataCreate(IntPtr allocator,[MarshalAs(UnmanagedType.LPArray)] byte[] buffer, int bufferLength);
        /// <summary>
        /// LoadLibrary and GetProcAddress are used only by the constant getters below, to find data
        /// symbols in the module whose name comes from resource id 2418.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string lpFileName);
        [DllImport("kernel32.dll")]
        public static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDateCreate(IntPtr allocator, double at);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFStringCreateFromExternalRepresentation(IntPtr allocator, IntPtr data, uint encoding);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFArrayGetCount(IntPtr theArray);
        /// <summary>
        /// values must point to room for range-length pointers; the elements are written there
        /// without being retained, so FromCFArray only borrows them.
        /// </summary>
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CFArrayGetValues(IntPtr theArray,[MarshalAs(UnmanagedType.Struct)] TextRange range, IntPtr values);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFDictionaryGetCount(IntPtr theDict);
        /// <summary>
        /// Both arrays must already hold as many slots as CFDictionaryGetCount reports, because the
        /// call fills them without any length argument.
        /// </summary>
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CFDictionaryGetKeysAndValues(IntPtr theDict,[MarshalAs(UnmanagedType.LPArray)] IntPtr[] keys,[MarshalAs(UnmanagedType.LPArray)] IntPtr[] values);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFGetTypeID(IntPtr cf);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFStringGetLength(IntPtr theString);
        /// <summary>
        /// maxBufferLength counts bytes, not characters, and usedBufferLength may be IntPtr.Zero
        /// when the byte count isn't needed, as in FromCFObject.
        /// </summary>
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFStringGetBytes(IntPtr theString,[MarshalAs(UnmanagedType.Struct)] TextRange range, uint encoding, byte lossByte, byte isExternalRepresentation, byte[] buffer, int maxBufferLength, IntPtr usedBufferLength);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFStringGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFNumberGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFBooleanGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFDateGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFDataGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFNullGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFBagGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFSetGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFTreeGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFDictionaryGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CFArrayGetTypeID();
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern double CFDateGetAbsoluteTime(IntPtr theDate);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CFGregorianDate CFAbsoluteTimeGetGregorianDate(double at, IntPtr tz);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFDataGetLength(IntPtr theData);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDataGetBytePtr(IntPtr theData);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDataGetBytes(IntPtr theData,[MarshalAs(UnmanagedType.Struct)] TextRange range,[MarshalAs(UnmanagedType.LPArray)] byte[] buffer);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFNumberGetType(IntPtr theNumber);
        /// <summary>
        /// Returns nonzero when the stored value converts to the requested type without loss;
        /// FromCFNumber treats a zero return as failure and yields null.
        /// </summary>
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte CFNumberGetValue(IntPtr num, int type,[MarshalAs(UnmanagedType.LPArray)] byte[] valuePtr);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDataCreateMutable(IntPtr allocator, int capacity);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CFDataAppendBytes(IntPtr theData, IntPtr bytes, int length);
        [DllImport("CoreFoundation.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool CFURLWriteDataAndPropertiesToResource(IntPtr fileURL, IntPtr dataToWrite, IntPtr propertiesToWrite, int errorCode);

        #region kCFBooleanTrue
        /// <summary>
        /// Resolves the exported true singleton lazily: the module is loaded, the symbol's address
        /// is found, and the pointer stored at that address is read and cached. A failed load
        /// returns IntPtr.Zero without caching, so the next read tries again.
        /// </summary>
        internal static IntPtr kCFBooleanTrue
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (CFConverter._kCFBooleanTrue == IntPtr.Zero)
                {
                    // LoadLibrary runs only while the field is still zero; once the pointer is
                    // cached, later reads return at once without loading anything.
                    IntPtr intPtr = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(2418));
                    if (intPtr == IntPtr.Zero)
                    {
                        return IntPtr.Zero;
                    }
                    // The exported symbol is a variable that holds the object pointer, so the
                    // address from GetProcAddress is dereferenced with ReadIntPtr and the object
                    // pointer itself is cached.
                    CFConverter._kCFBooleanTrue = Marshal.ReadIntPtr(CFConverter.GetProcAddress(intPtr, ResourceStrings.StringLookup.GetString(2458)));
                }
                return CFConverter._kCFBooleanTrue;
            }
        }
        #endregion

        /// <summary>
        /// Runs once before the class is first used and leaves all seven cached pointers at zero,
        /// so each getter resolves its symbol on its first read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CFConverter()
        {
            CFConverter.ResetHandles();
        }

        /// <summary>
        /// Zeroing a field makes its getter resolve the symbol again on its next read; the static
        /// constructor calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ResetHandles()
        {
            CFConverter._kCFBooleanTrue = IntPtr.Zero;
            CFConverter._kCFBooleanFalse = IntPtr.Zero;
            CFConverter._kCFAllocatorSystemDefault = IntPtr.Zero;
            CFConverter._kCFTypeArrayCallBacks = IntPtr.Zero;
            CFConverter._kCFTypeDictionaryKeyCallBacks = IntPtr.Zero;
            CFConverter._kCFTypeDictionaryValueCallBacks = IntPtr.Zero;
            CFConverter._kCFAllocatorNull = IntPtr.Zero;
        }

        #region kCFBooleanFalse
        /// <summary>
        /// Same lazy pattern as kCFBooleanTrue with symbol id 2490. FromCFObject never reads this
        /// property, because any boolean that is not the true singleton is taken as false.
        /// </summary>
        internal static IntPtr kCFBooleanFalse
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (CFConverter._kCFBooleanFalse == IntPtr.Zero)
                {
                    IntPtr intPtr = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(2418));
                    if (intPtr == IntPtr.Zero)
                    {
                        return IntPtr.Zero;
                    }
                    CFConverter._kCFBooleanFalse = Marshal.ReadIntPtr(CFConverter.GetProcAddress(intPtr, ResourceStrings.StringLookup.GetString(2490)));
                }
                return CFConverter._kCFBooleanFalse;
            }
        }
        #endregion
        #region kCFAllocatorSystemDefault
        /// <summary>
        /// Resolved and dereferenced like the boolean constants. The converters here pass
        /// CoreFoundationNativeMethods.NullHandle or IntPtr.Zero as the allocator instead of
        /// reading this property.
        /// </summary>
        internal static IntPtr kCFAllocatorSystemDefault
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {

                if (CFConverter._kCFAllocatorSystemDefault == IntPtr.Zero)
                {
                    IntPtr intPtr = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(2418));
                    if (intPtr == IntPtr.Zero)
                    {
                        return IntPtr.Zero;
                    }
                    CFConverter._kCFAllocatorSystemDefault = Marshal.ReadIntPtr(CFConverter.GetProcAddress(intPtr, ResourceStrings.StringLookup.GetString(2524)));
                }
                return _kCFAllocatorSystemDefault;

            }
        }
        #endregion

        #region kCFTypeArrayCallBacks
        /// <summary>
        /// Returns the symbol's address itself, not a value read from it, because CoreFoundation
        /// expects a pointer to the callbacks structure and the exported symbol is that structure.
        /// ToCFArray passes it so the array retains and releases its elements.
        /// </summary>
        internal static IntPtr kCFTypeArrayCallBacks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (CFConverter._kCFTypeArrayCallBacks == IntPtr.Zero)
                {
                    IntPtr intPtr = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(2418));
                    if (intPtr == IntPtr.Zero)
                    {
                        return IntPtr.Zero;
                    }
                    CFConverter._kCFTypeArrayCallBacks = CFConverter.GetProcAddress(intPtr, ResourceStrings.StringLookup.GetString(2578));
                }
                return CFConverter._kCFTypeArrayCallBacks;
            }
        }
        #endregion
        #region kCFTypeDictionaryKeyCallBacks
        /// <summary>
        /// Address of the key callbacks structure, with no dereference, handled like
        /// kCFTypeArrayCallBacks; with it, ToCFDictionary's dictionary retains its keys and
        /// compares them with CoreFoundation equality and hashing.
        /// </summary>
        internal static IntPtr kCFTypeDictionaryKeyCallBacks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (CFConverter._kCFTypeDictionaryKeyCallBacks == IntPtr.Zero)
                {
                    IntPtr intPtr = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(2418));
                    if (intPtr == IntPtr.Zero)
                    {
                        return IntPtr.Zero;
                    }
                    CFConverter._kCFTypeDictionaryKeyCallBacks = CFConverter.GetProcAddress(intPtr, ResourceStrings.StringLookup.GetString(2624));
                }
                return CFConverter._kCFTypeDictionaryKeyCallBacks;
            }
        }
        #endregion
        #region kCFTypeDictionaryValueCallBacks
        /// <summary>
        /// Address of the value callbacks structure, with no dereference; with it, ToCFDictionary's
        /// dictionary retains each value it stores.
        /// </summary>
        internal static IntPtr kCFTypeDictionaryValueCallBacks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (CFConverter._kCFTypeDictionaryValueCallBacks == IntPtr.Zero)
                {
                    IntPtr intPtr = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(2418));
                    if (intPtr == IntPtr.Zero)
                    {
                        return IntPtr.Zero;
                    }
                    CFConverter._kCFTypeDictionaryValueCallBacks = CFConverter.GetProcAddress(intPtr, ResourceStrings.StringLookup.GetString(2686));
                }
                return CFConverter._kCFTypeDictionaryValueCallBacks;
            }
        }
        #endregion
        #region kCFAllocatorNull
        /// <summary>
        /// Dereferenced like the boolean constants, using symbol id 2752.
        /// </summary>
        internal static IntPtr kCFAllocatorNull
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (CFConverter._kCFAllocatorNull == IntPtr.Zero)
                {
                    IntPtr intPtr = CFConverter.LoadLibrary(ResourceStrings.StringLookup.GetString(2418));
                    if (intPtr == IntPtr.Zero)
                    {
                        return IntPtr.Zero;
                    }
                    CFConverter._kCFAllocatorNull = Marshal.ReadIntPtr(CFConverter.GetProcAddress(intPtr, ResourceStrings.StringLookup.GetString(2752)));
                }
                return CFConverter._kCFAllocatorNull;
            }
        }
        #endregion

        /// <summary>
        /// Builds a mutable array with IntPtr.Zero as its callbacks, which CoreFoundation takes to
        /// mean no retain or release for elements, so the array holds each converted dictionary
        /// through the single reference ToCFObject created. Null input gives IntPtr.Zero; an
        /// exception while converting an element releases the array and rethrows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr ToCFArrayOfDictionaries(IList<Dictionary<object, object>> sourceArray)
        {
            if (sourceArray == null)
            {
                return IntPtr.Zero;
            }
            int count = sourceArray.Count;
            IntPtr intPtr = CFConverter.CFArrayCreateMutable(CoreFoundationNativeMethods.NullHandle, count, IntPtr.Zero);
            try
            {

                // Iterating as object sends each element through ToCFObject, whose exact-type
                // check routes Dictionary<object, object> to ToCFDictionary; a null element
                // becomes IntPtr.Zero and is appended as such.
                foreach (object current in sourceArray)
                {
                    IntPtr value = CFConverter.ToCFObject(current);
                    CFConverter.CFArrayAppendValue(intPtr, value);
                }
            }
            catch (Exception)
            {
                // Releasing the half-built array before rethrowing means the caller never receives
                // a handle when conversion fails.
                CoreFoundationNativeMethods.Release(intPtr);
                throw;
            }
            return intPtr;
        }

        /// <summary>
        /// Converts each item in list order and appends it to a mutable array set up with the
        /// CFType callbacks, so the array retains what it stores. For an object[] of "a", 1 and
        /// true, the result holds a string, a signed 32-bit number and the true singleton, in that
        /// order. Null input gives IntPtr.Zero; on an exception the array is released and the
        /// exception rethrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr ToCFArray(IList<object> sourceArray)
        {
            if (sourceArray == null)
            {
                return IntPtr.Zero;
            }
            int count = sourceArray.Count;
            // kCFTypeArrayCallBacks is IntPtr.Zero when its module failed to load, and the array
            // is then built without element callbacks.
            IntPtr intPtr = CFConverter.CFArrayCreateMutable(CoreFoundationNativeMethods.NullHandle, count, CFConverter.kCFTypeArrayCallBacks);
            try
            {
                foreach (object current in sourceArray)
                {
                    IntPtr value = CFConverter.ToCFObject(current);
                    CFConverter.CFArrayAppendValue(intPtr, value);
                }
            }
            catch (Exception)
            {
                CoreFoundationNativeMethods.Release(intPtr);
                throw;
            }
            return intPtr;
        }

        /// <summary>
        /// Each key and value is converted with ToCFObject and added to a mutable dictionary that
        /// uses the CFType key and value callbacks, so nested lists and dictionaries recurse
        /// through ToCFObject. CFDictionaryAddValue leaves an existing entry in place, so two
        /// managed keys that become equal CoreFoundation numbers, such as 1 and 1L, keep only the
        /// pair met first in enumeration order. Null input gives IntPtr.Zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr ToCFDictionary(Dictionary<object, object> sourceDict)
        {
            if (sourceDict == null)
            {
                return IntPtr.Zero;
            }
            int count = sourceDict.Count;
            IntPtr intPtr = IntPtr.Zero;
            intPtr = CFConverter.CFDictionaryCreateMutable(CoreFoundationNativeMethods.NullHandle, count, CFConverter.kCFTypeDictionaryKeyCallBacks, CFConverter.kCFTypeDictionaryValueCallBacks);

            foreach (KeyValuePair<object, object> current in sourceDict)
            {
                IntPtr key = CFConverter.ToCFObject(current.Key);
                IntPtr value = CFConverter.ToCFObject(current.Value);
                CFConverter.CFDictionaryAddValue(intPtr, key, value);
            }
            return intPtr;
        }

        /// <summary>
        /// Picks a CoreFoundation number type from the boxed value's exact runtime type, writes the
        /// value into a temporary unmanaged buffer of that size, and lets CFNumberCreate read it.
        /// Any type not listed throws NotSupportedException, and a null argument throws
        /// NullReferenceException at GetType.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr ToCFNumber(object sourceType)
        {
            Type type = sourceType.GetType();
            IntPtr cfNumber = IntPtr.Zero;
            int numberType;
            if (type == typeof(short))
            {
                short value = Convert.ToInt16(sourceType);
                // Each branch allocates exactly the bytes of the type it writes, and the buffer is
                // freed right after CFNumberCreate, which stores the value in the new number.
                IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(short)));
                Marshal.WriteInt16(buffer, value);
                // numberType is CoreFoundation's number type code: 2 is SInt16, 3 is SInt32, 4
                // is SInt64, 5 is Float32 and 6 is Float64.
                numberType = 2;
                cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, numberType, buffer);
                Marshal.FreeHGlobal(buffer);
            }
            else
            {
                if (type == typeof(int))
                {
                    int value = Convert.ToInt32(sourceType);
                    IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
                    Marshal.WriteInt32(buffer, value);
                    numberType = 3;
                    cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, numberType, buffer);
                    Marshal.FreeHGlobal(buffer);
                }
                else
                {
                    if (type == typeof(long))
                    {
                        long value = Convert.ToInt64(sourceType);
                        IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(long)));
                        Marshal.WriteInt64(buffer, value);
                        numberType = 4;
                        cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, numberType, buffer);
                        Marshal.FreeHGlobal(buffer);
                    }
                    else
                    {
                        if (type == typeof(ulong))
                        {
                            // A ulong keeps its bit pattern but is tagged SInt64, so values up to
                            // long.MaxValue read back unchanged while ulong.MaxValue reads back as
                            // -1.
                            ulong value = Convert.ToUInt64(sourceType);
                            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ulong)));
                            byte[] bytes = BitConverter.GetBytes(value);
                            Marshal.Copy(bytes, 0, buffer, bytes.Length);
                            cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, 4, buffer);
                            CFConverter.CFNumberGetType(cfNumber);
                            Marshal.FreeHGlobal(buffer);
                        }
                        else
                        {
                            if (type == typeof(ushort))
                            {
                                ushort value = Convert.ToUInt16(sourceType);
                                // The ushort is widened to int so that its whole range, 0 to
                                // 65535, stays positive in a signed 32-bit number.
                                IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
                                byte[] bytes = BitConverter.GetBytes((int)value);
                                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                                cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, 3, buffer);
                                Marshal.FreeHGlobal(buffer);
                            }
                            else
                            {
                                if (type == typeof(uint))
                                {
                                    uint value = Convert.ToUInt32(sourceType);
                                    // The uint is widened to long because values above
                                    // int.MaxValue, such as 3000000000, would turn negative in a
                                    // signed 32-bit number; it is stored as SInt64 3000000000.
                                    IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(long)));
                                    byte[] bytes = BitConverter.GetBytes((long)value);
                                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                                    cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, 4, buffer);
                                    Marshal.FreeHGlobal(buffer);
                                }
                                else
                                {
                                    if (type == typeof(float))
                                    {
                                        float value = Convert.ToSingle(sourceType);
                                        IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(float)));
                                        byte[] bytes = BitConverter.GetBytes(value);
                                        Marshal.Copy(bytes, 0, buffer, bytes.Length);
                                        numberType = 5;
                                        cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, numberType, buffer);
                                        Marshal.FreeHGlobal(buffer);
                                    }
                                    else
                                    {
                                        // double is the last type accepted; anything else, such as
                                        // decimal, byte or sbyte, ends in the throw.
                                        if (type != typeof(double))
                                        {
                                            throw new NotSupportedException();
                                        }
                                        double value = Convert.ToDouble(sourceType);
                                        IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(double)));
                                        byte[] bytes = BitConverter.GetBytes(value);
                                        Marshal.Copy(bytes, 0, buffer, bytes.Length);
                                        numberType = 6;
                                        cfNumber = CFConverter.CFNumberCreate(CoreFoundationNativeMethods.NullHandle, numberType, buffer);
                                        Marshal.FreeHGlobal(buffer);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return cfNumber;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr ToCFUrl(string source)
        {
            IntPtr cfPath = CoreFoundationNativeMethods.CreateStringWithCharacters(IntPtr.Zero, source, source.Length);
            IntPtr result = CoreFoundationNativeMethods.CreateUrlWithFileSystemPath(IntPtr.Zero, cfPath, CFStringEncodingKind.UrlPathStyle.WindowsPathStyle, false);
            if (cfPath != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfPath);
            }
            return result;
        }

        /// <summary>
        /// Dispatches on the exact runtime type, so subclasses and other collection types are
        /// rejected: a List&lt;string&gt; or a string[] falls through to the InvalidCastException
        /// at the end, as do short, ushort and uint even though ToCFNumber handles them. Null maps
        /// to IntPtr.Zero. Collections recurse back through this method for every nested item.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr ToCFObject(object source)
        {
            if (source == null)
            {
                return IntPtr.Zero;
            }
            IntPtr cfObject = IntPtr.Zero;
            Type type = source.GetType();
            if (type == typeof(string))
            {
                string text = (string)source;
                try
                {
                    // A failure inside the string constructor is swallowed and IntPtr.Zero
                    // returned, so a non-null string can still yield zero.
                    cfObject = CoreFoundationNativeMethods.CreateStringWithCharacters(IntPtr.Zero, text, text.Length);
                }
                catch (Exception)
                {
                }
                return cfObject;
            }
            if (type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) || type == typeof(ulong))
            {
                cfObject = CFConverter.ToCFNumber(source);
                return cfObject;
            }
            if (type == typeof(bool))
            {
                // Booleans map to the shared singletons instead of new objects; if the module
                // holding them failed to load, the result is IntPtr.Zero.
                if ((bool)source)
                {
                    cfObject = CFConverter.kCFBooleanTrue;
                    return cfObject;
                }
                cfObject = CFConverter.kCFBooleanFalse;
                return cfObject;
            }
            if (type == typeof(DateTime))
            {
                // Only the calendar fields down to whole seconds are copied, so milliseconds are
                // dropped, and DateTime.Kind is ignored because the fields are read as wall-clock
                // time in the system time zone. For 14:30:05.750 the stored time is 14:30:05 in
                // that zone.
                CFGregorianDate cFGregorianDate = new CFGregorianDate();
                DateTime dateTime = (DateTime)source;
                cFGregorianDate.year = dateTime.Year;
                cFGregorianDate.month = (byte)dateTime.Month;
                cFGregorianDate.day = (byte)dateTime.Day;
                cFGregorianDate.hour = (byte)dateTime.Hour;
                cFGregorianDate.minute = (byte)dateTime.Minute;
                cFGregorianDate.second = dateTime.Second;
                // The system time zone is copied, used once for the conversion and released;
                // FromCFObject breaks dates down in the same zone, so a round trip gives back the
                // same wall-clock fields.
                IntPtr timeZone = CFConverter.CFTimeZoneCopySystem();
                double at = CFConverter.CFGregorianDateGetAbsoluteTime(cFGregorianDate, timeZone);
                CoreFoundationNativeMethods.Release(timeZone);
                cfObject = CFConverter.CFDateCreate(CoreFoundationNativeMethods.NullHandle, at);
                return cfObject;
            }
            if (type == typeof(byte[]))
            {
                // A null byte[] never reaches here because null is handled at the top; a failure
                // inside CFDataCreate is swallowed and leaves IntPtr.Zero.
                byte[] buffer = (byte[])source;
                try
                {
                    cfObject = CFConverter.CFDataCreate(IntPtr.Zero, buffer, buffer.Length);
                }
                catch (Exception)
                {
                }
                return cfObject;
            }
            // object[] and List<object> take the same route because both implement IList<object>,
            // so the casts cannot fail after the exact type check.
            if (type == typeof(object[]))
            {
                IList<object> sourceArray = (IList<object>)source;
                cfObject = CFConverter.ToCFArray(sourceArray);
                return cfObject;
            }

            if (type == typeof(List<object>))
            {
                IList<object> sourceArray = (IList<object>)source;
                cfObject = CFConverter.ToCFArray(sourceArray);
                return cfObject;
            }

            if (type == typeof(Dictionary<object, object>))
            {
                Dictionary<object, object> sourceDict = (Dictionary<object, object>)source;
                cfObject = CFConverter.ToCFDictionary(sourceDict);
                return cfObject;
            }

            // Typed lists and arrays of dictionaries go to ToCFArrayOfDictionaries, whose array
            // does not retain its elements, while an object[] or List<object> holding the same
            // dictionaries goes through ToCFArray.
            if (type == typeof(List<Dictionary<object, object>>))
            {
                IList<Dictionary<object, object>> sourceArray = (IList<Dictionary<object, object>>)source;
                cfObject = CFConverter.ToCFArrayOfDictionaries(sourceArray);
                return cfObject;
            }
            if (type == typeof(Dictionary<object, object>[]))
            {
                IList<Dictionary<object, object>> sourceArray = (IList<Dictionary<object, object>>)source;
                cfObject = CFConverter.ToCFArrayOfDictionaries(sourceArray);
                return cfObject;
            }
            // The message format comes from resource id 2788 and receives the rejected Type as its
            // argument.
            throw new InvalidCastException(string.Format(ResourceStrings.StringLookup.GetString(2788), type));
        }

        /// <summary>
        /// Copies all element pointers into an unmanaged buffer in one call, then converts each
        /// with FromCFObject, giving an object[] in array order. The pointers are borrowed from the
        /// array and not released here. IntPtr.Zero gives null, an empty array gives a zero-length
        /// object[], and a negative count gives null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FromCFArray(IntPtr cfArray)
        {
            if (cfArray == IntPtr.Zero)
            {
                return null;
            }
            int num = CFConverter.CFArrayGetCount(cfArray);
            if (num == 0)
            {
                return new object[0];
            }
            if (num < 0)
            {
                return null;
            }
            object[] array = new object[num];
            TextRange range = new TextRange(0, num);
            // The buffer holds one pointer per element: with 3 elements in a 64-bit process it is
            // 24 bytes, and element i sits at byte offset i * 8; the range passed alongside starts
            // at 0 and covers all num elements.
            IntPtr intPtr = Marshal.AllocHGlobal(num * IntPtr.Size);
            CFConverter.CFArrayGetValues(cfArray, range, intPtr);
            for (int i = 0; i < num; i++)
            {
                IntPtr source = Marshal.ReadIntPtr(intPtr, i * IntPtr.Size);
                array[i] = CFConverter.FromCFObject(source);
            }
            Marshal.FreeHGlobal(intPtr);
            return array;
        }

        /// <summary>
        /// Fetches all keys and values into two parallel arrays and converts both sides of each
        /// pair with FromCFObject into a Dictionary&lt;object, object&gt;. IntPtr.Zero gives null.
        /// Dictionary.Add throws when a key converts to null, such as a key of a type FromCFObject
        /// does not handle, or when two keys convert to equal managed values, such as two dates
        /// within the same second.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FromCFDictionary(IntPtr cfDictionary)
        {
            if (cfDictionary == IntPtr.Zero)
            {
                return null;
            }
            Dictionary<object, object> dictionary = new Dictionary<object, object>();
            int count = CFConverter.CFDictionaryGetCount(cfDictionary);
            if (count != 0)
            {
                // Reached only for a negative count, since zero was ruled out above; it returns
                // the empty dictionary without allocating the handle arrays.
                if (count < 1)
                {
                    return dictionary;
                }
                IntPtr[] keyHandles = new IntPtr[count];
                IntPtr[] valueHandles = new IntPtr[count];
                // Keys and values come back in matching order, so index i pairs the key in
                // keyHandles with the value in valueHandles.
                CFConverter.CFDictionaryGetKeysAndValues(cfDictionary, keyHandles, valueHandles);
                for (int i = 0; i < count; i++)
                {
                    IntPtr keyHandle = keyHandles[i];
                    IntPtr valueHandle = valueHandles[i];
                    object key = CFConverter.FromCFObject(keyHandle);
                    object value = CFConverter.FromCFObject(valueHandle);
                    dictionary.Add(key, value);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Asks CoreFoundation for the value in one of four fixed types chosen by the stored type
        /// code: the first group is read as a 32-bit int (request 9), codes 4 and 11 as a 64-bit
        /// long (request 4), codes 5, 12 and 16 as a float (request 12), and codes 6 and 13 as a
        /// double (request 13). A SInt16 holding 7 therefore comes back as int 7, not short. An
        /// unknown code throws with a message from resource id 2954.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FromCFNumber(IntPtr pCFNumber)
        {
            object result = null;
            if (pCFNumber == IntPtr.Zero)
            {
                return null;
            }
            int numberType = CFConverter.CFNumberGetType(pCFNumber);
            switch (numberType)
            {
                case 1:
                case 2:
                case 3:
                case 7:
                case 8:
                case 9:
                case 10:
                case 14:
                case 15:
                    {
                        // Only four bytes are decoded; a stored value outside the 32-bit range
                        // makes CFNumberGetValue report loss, and the result stays null.
                        byte[] buffer = new byte[4];
                        if (CFConverter.CFNumberGetValue(pCFNumber, 9, buffer) != 0)
                        {
                            result = BitConverter.ToInt32(buffer, 0);
                        }
                        return result;
                    }
                case 4:
                case 11:
                    {
                        // A stored SInt64 is read back in full, so a ulong written by ToCFNumber
                        // returns as a long with the same bits.
                        byte[] buffer = new byte[8];
                        if (CFConverter.CFNumberGetValue(pCFNumber, 4, buffer) != 0)
                        {
                            result = BitConverter.ToInt64(buffer, 0);
                        }
                        return result;
                    }
                case 5:
                case 12:
                case 16:
                    {
                        byte[] buffer = new byte[8];
                        if (CFConverter.CFNumberGetValue(pCFNumber, 12, buffer) != 0)
                        {
                            result = BitConverter.ToSingle(buffer, 0);
                        }
                        return result;
                    }
                case 6:
                case 13:
                    {
                        byte[] buffer = new byte[8];
                        if (CFConverter.CFNumberGetValue(pCFNumber, 13, buffer) != 0)
                        {
                            result = BitConverter.ToDouble(buffer, 0);
                        }
                        return result;
                    }
            }
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat(ResourceStrings.StringLookup.GetString(2954), numberType);
            throw new Exception(stringBuilder.ToString());
        }

        /// <summary>
        /// Dispatches on the object's type id, checked in a fixed order, and converts strings,
        /// numbers, booleans, dates, data, arrays and dictionaries, with arrays and dictionaries
        /// recursing back through here. IntPtr.Zero, the null singleton and any other type, such as
        /// a set, bag or tree, give null. The object is only read and never released, so the caller
        /// keeps ownership.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FromCFObject(IntPtr cfObject)
        {
            object result = null;
            if (cfObject == IntPtr.Zero)
            {
                return null;
            }
            // Each comparison below calls the matching GetTypeID import again; the type ids are
            // not cached.
            int typeId = CFConverter.CFGetTypeID(cfObject);
            if (typeId == (int)CFConverter.CFStringGetTypeID())
            {
                int length = CFConverter.CFStringGetLength(cfObject);
                byte[] buffer = new byte[(length + 1) * 2];
                TextRange range = new TextRange(0, length);
                // The string is copied out as UTF-16 (encoding 256 is CoreFoundation's Unicode
                // encoding), with 63, an ASCII question mark, as the loss byte and no byte-order
                // mark. The buffer has room for one spare character, but only length * 2 bytes are
                // written and decoded, so a 5-character string reads 10 bytes.
                CFConverter.CFStringGetBytes(cfObject, range, 256u, 63, 0, buffer, length * 2, IntPtr.Zero);
                result = Encoding.Unicode.GetString(buffer, 0, length * 2);
            }
            else
            {
                if (typeId == (int)CFConverter.CFNumberGetTypeID())
                {
                    result = CFConverter.FromCFNumber(cfObject);
                }
                else
                {
                    if (typeId == (int)CFConverter.CFBooleanGetTypeID())
                    {
                        // Booleans are compared by pointer against the true singleton, so any
                        // other boolean object, including every false, becomes false; if the
                        // singleton could not be resolved, it is IntPtr.Zero and every boolean
                        // reads as false.
                        result = CFConverter.kCFBooleanTrue == cfObject;
                    }
                    else
                    {
                        if (typeId == (int)CFConverter.CFDateGetTypeID())
                        {
                            // The absolute time is broken down in the system time zone, matching
                            // how ToCFObject builds dates, and the copied zone is released right
                            // after use.
                            double at = CFConverter.CFDateGetAbsoluteTime(cfObject);
                            IntPtr tz = CFConverter.CFTimeZoneCopySystem();
                            CFGregorianDate cFGregorianDate = CFConverter.CFAbsoluteTimeGetGregorianDate(at, tz);
                            CoreFoundationNativeMethods.Release(tz);
                            // DateTime cannot hold year zero or below, so such years are clamped
                            // to 1 while month, day and time of day are kept.
                            if (cFGregorianDate.year <= 0)
                            {
                                cFGregorianDate.year = 1;
                            }
                            // Seconds are floored, so 59.9 becomes 59 and the fraction is lost;
                            // the DateTime has Kind Unspecified.
                            DateTime value = new DateTime(cFGregorianDate.year, cFGregorianDate.month, cFGregorianDate.day, cFGregorianDate.hour, cFGregorianDate.minute, (int)System.Math.Floor(cFGregorianDate.second));
                            result = value;
                        }
                        else
                        {
                            if (typeId == (int)CFConverter.CFDataGetTypeID())
                            {
                                try
                                {
                                    // An empty data object yields a zero-length array without
                                    // touching its byte pointer; any exception is traced with the
                                    // prefix from resource id 3072 and leaves the result null.
                                    int length = CFConverter.CFDataGetLength(cfObject);
                                    byte[] data = new byte[length];
                                    if (length > 0)
                                    {
                                        IntPtr source = CFConverter.CFDataGetBytePtr(cfObject);
                                        Marshal.Copy(source, data, 0, length);
                                    }
                                    result = data;
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ResourceStrings.StringLookup.GetString(3072) + ex.Message);
                                }
                            }
                            else
                            {
                                if (typeId == (int)CFConverter.CFArrayGetTypeID())
                                {
                                    result = CFConverter.FromCFArray(cfObject);
                                }
                                else
                                {
                                    if (typeId == (int)CFConverter.CFDictionaryGetTypeID())
                                    {
                                        result = CFConverter.FromCFDictionary(cfObject);
                                    }
                                    else
                                    {
                                        if (typeId == (int)CFConverter.CFNullGetTypeID())
                                        {
                                            return null;
                                        }
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Parses the managed XML format property list (plist) from and XML property list string.
        /// </summary>
        /// <param name="xmlPlistString">A representation of the XML property list.</param>
        /// <returns>A managed collection of the XML property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object ManagedPropertyListFromXMLPlistString(string xmlPlistString)
        {
            if (xmlPlistString == null)
            {
                return null;
            }
            // The text is encoded to UTF-8 bytes and handed to the byte-array overload, so that
            // overload's null-on-failure behaviour applies here too.
            return CFConverter.ManagedPropertyListFromXMLData(Encoding.UTF8.GetBytes(xmlPlistString));
        }
        /// <summary>
        /// Parses the managed XML format property list (plist) from a byte array.
        /// </summary>
        /// <param name="inBytes">A byte array of the XML property list.</param>
        /// <returns>A managed collection of the XML property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object ManagedPropertyListFromXMLData(byte[] inBytes)
        {
            object result = null;

            // Every failure, from a parse error to a conversion exception, is swallowed, so null
            // comes back both for null input and for bytes that don't parse.
            if (inBytes != null)
            {
                try
                {
                    int num = inBytes.Length;
                    // The bytes are staged through an unmanaged buffer because CFDataAppendBytes
                    // takes a raw pointer; the data object keeps its own copy, so the buffer is
                    // freed straight after.
                    IntPtr cfData = CFConverter.CFDataCreateMutable(IntPtr.Zero, num);
                    IntPtr ptr = Marshal.AllocHGlobal(num);

                    Marshal.Copy(inBytes, 0, ptr, num);

                    CFConverter.CFDataAppendBytes(cfData, ptr, num);
                    Marshal.FreeHGlobal(ptr);
                    IntPtr zero = IntPtr.Zero;
                    // format is passed by reference to the parser wrapper and is not read
                    // afterwards; nothing here checks that the input was XML rather than another
                    // property-list format.
                    CFPropertyListFormat format = CFPropertyListFormat.KCfPropertyListBinaryFormatV10;
                    IntPtr intPtr = CoreFoundationNativeMethods.CreatePropertyListWithData(CoreFoundationNativeMethods.NullHandle, cfData, CFPropertyListMutabilityOptions.KCfPropertyListImmutable, ref format, ref zero);
                    // The data object is released as soon as parsing returns, and the parsed list
                    // is released after conversion, so the caller receives only managed values.
                    CoreFoundationNativeMethods.Release(cfData);
                    if (intPtr != IntPtr.Zero)
                    {
                        result = CFConverter.FromCFObject(intPtr);
                        CoreFoundationNativeMethods.Release(intPtr);
                    }
                    else
                    {
                        CFConverter.FromCFObject(zero);
                        if (zero != IntPtr.Zero)
                        {
                            CoreFoundationNativeMethods.Release(zero);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
        /// <summary>
        /// Parses the managed XML format property list (plist) via a Stream.
        /// </summary>
        /// <param name="stream">A System.Stream of the XML property list.</param>
        /// <returns>A managed collection of the XML property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object ManagedPropertyListFromXMLData(Stream stream)
        {
            // -1 means no length is known, so only a seekable stream can be read; a non-seekable
            // stream gives null here.
            return CFConverter.ManagedPropertyListFromXMLData(stream, -1);
        }
        /// <summary>
        /// Parses the managed XML format property list (plist) via a Stream.
        /// </summary>
        /// <param name="stream">A System.Stream of the XML property list.</param>
        /// <param name="iLength">The length of the XML data.</param>
        /// <returns>A managed collection of the XML property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object ManagedPropertyListFromXMLData(Stream stream, int iLength)
        {
            object result = null;
            try
            {
                // StreamToCFDataWithLength already returns a parsed property list, not raw data,
                // so it goes straight to FromCFObject and is released afterwards; exceptions are
                // swallowed and give null.
                IntPtr intPtr = CFConverter.StreamToCFDataWithLength(stream, iLength);
                if (intPtr != IntPtr.Zero)
                {
                    result = CFConverter.FromCFObject(intPtr);
                    CoreFoundationNativeMethods.Release(intPtr);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Parses the managed XML format property list (plist) from a local file.
        /// </summary>
        /// <param name="szFilePath">An URI to a XML property list file.</param>
        /// <returns>A managed collection of the XML property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FromUriString(string szFilePath)
        {
            // The Uri constructor throws UriFormatException for a relative path, and neither this
            // call nor FromUri's FileInfo is inside a try block, so those errors reach the caller.
            // An absolute path such as C:\data\a.plist is accepted as a file URI.
            Uri uriResource = new Uri(szFilePath);
            return CFConverter.FromUri(uriResource);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FromUri(Uri uriResource)
        {
            // The URI's local path, unescaped, names the file (a Unix path keeps its leading slash). A missing
            // file gives null without opening anything.
            FileInfo fileInfo = new FileInfo(uriResource.LocalPath);
            if (!fileInfo.Exists)
            {
                return null;
            }
            object result = null;
            FileStream fileStream = null;
            try
            {
                // The file is opened read-only and closed in the finally block whether parsing
                // succeeds, fails or throws; any exception is swallowed and the result stays null.
                fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
                IntPtr intPtr = CFConverter.StreamToCFData(fileStream);
                if (intPtr != IntPtr.Zero)
                {
                    result = CFConverter.FromCFObject(intPtr);
                    CoreFoundationNativeMethods.Release(intPtr);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Handles the file like FromUri but returns the parsed CoreFoundation property list
        /// without converting it, so the caller owns the handle and must release it. A missing file
        /// or any exception gives IntPtr.Zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr LoadCFDataFromFilePath(string szFilePath)
        {
            Uri uriResource = new Uri(szFilePath);
            FileInfo fileInfo = new FileInfo(uriResource.LocalPath);
            if (!fileInfo.Exists)
            {
                return IntPtr.Zero;
            }
            IntPtr result = IntPtr.Zero;
            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
                result = CFConverter.StreamToCFData(fileStream);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Forwards with -1, so a non-seekable stream returns IntPtr.Zero because no length is
        /// known.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr StreamToCFData(Stream stream)
        {
            return CFConverter.StreamToCFDataWithLength(stream, -1);
        }

        /// <summary>
        /// Reads the stream in 4096-byte chunks into a mutable data object, parses it as a property
        /// list, releases the data and returns the parsed list, which the caller must release.
        /// Nothing is read unless the stream is non-null and either seekable or given a positive
        /// iLength. Parse failures and exceptions return IntPtr.Zero, and exceptions are traced
        /// with the format from resource id 3150.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IntPtr StreamToCFDataWithLength(Stream stream, int iLength)
        {
            if (stream != null && (stream.CanSeek || iLength > 0))
            {
                if (stream.CanSeek)
                {
                    // For a seekable stream the length argument is replaced by the whole stream
                    // length, cast to int. Reading starts at the current position, so a stream
                    // that was already partly read ends early when Read returns 0.
                    iLength = (int)stream.Length;
                }
                IntPtr result = IntPtr.Zero;
                try
                {
                    IntPtr cfData = CFConverter.CFDataCreateMutable(IntPtr.Zero, iLength);
                    int chunkSize = 4096;
                    byte[] buffer = new byte[chunkSize];
                    // totalRead counts the bytes read so far. For a seekable stream the loop stops
                    // once it reaches the stream length; otherwise it stops at iLength or at the
                    // end of the stream.
                    int totalRead = 0;
                    IntPtr nativeBuffer = Marshal.AllocHGlobal(chunkSize);
                    int readCount;
                    do
                    {
                        // Each read asks for at most the bytes still missing: for a 10000-byte
                        // stream the requests are 4096, 4096 and 1808, after which totalRead
                        // equals 10000 and the loop ends.
                        readCount = stream.Read(buffer, 0, Math.Min(chunkSize, iLength - totalRead));
                        if (readCount <= 0)
                        {
                            break;
                        }
                        // The managed chunk is copied into the reused unmanaged buffer because
                        // CFDataAppendBytes needs a raw pointer; only readCount bytes are
                        // appended, so a short read adds no stale bytes from an earlier chunk.
                        Marshal.Copy(buffer, 0, nativeBuffer, readCount);
                        CFConverter.CFDataAppendBytes(cfData, nativeBuffer, readCount);
                        totalRead += readCount;
                    }
                    while (totalRead < iLength);
                    Marshal.FreeHGlobal(nativeBuffer);
                    IntPtr error = IntPtr.Zero;
                    CFPropertyListFormat format = CFPropertyListFormat.KCfPropertyListBinaryFormatV10;
                    IntPtr propertyList = CoreFoundationNativeMethods.CreatePropertyListWithData(CoreFoundationNativeMethods.NullHandle, cfData, CFPropertyListMutabilityOptions.KCfPropertyListImmutable, ref format, ref error);
                    // cfData is released whether or not parsing succeeded, so only the parsed list
                    // outlives this call.
                    CoreFoundationNativeMethods.Release(cfData);
                    if (propertyList != IntPtr.Zero)
                    {
                        result = propertyList;
                    }
                    else
                    {
                        CFConverter.FromCFObject(error);
                        if (error != IntPtr.Zero)
                        {
                            CoreFoundationNativeMethods.Release(error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format(ResourceStrings.StringLookup.GetString(3150),
                        ex.Message));
                }
                return result;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Serializes a CoreFoundation property list in the requested format and writes the bytes
        /// to szPath through a file URL built in Windows path style. Once the URL exists, the list
        /// is released on both the failure and the success path, so callers hand over their
        /// reference; the URL and the serialized data are released as well. Returns false if the
        /// URL or the data can't be created, and otherwise the result of the write call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool WriteCFPropertyListToFile(IntPtr cfPropertyList, string szPath, CFPropertyListFormat propertyListFormat)
        {
            // The path becomes a CoreFoundation string through ToCFObject, which gives IntPtr.Zero
            // for a null path; the string is released once the URL has been built from it.
            IntPtr cfPath = CFConverter.ToCFObject(szPath);
            IntPtr cfUrl = CoreFoundationNativeMethods.CreateUrlWithFileSystemPath(CoreFoundationNativeMethods.NullHandle, cfPath, CFStringEncodingKind.UrlPathStyle.WindowsPathStyle, false);
            if (cfPath != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfPath);
            }
            if (cfUrl == IntPtr.Zero)
            {
                return false;
            }

            IntPtr zero = IntPtr.Zero;

            IntPtr cfData = CoreFoundationNativeMethods.CreatePropertyListData(CoreFoundationNativeMethods.NullHandle, cfPropertyList, propertyListFormat, 0u, zero);
            if (cfData == IntPtr.Zero)
            {
                if (cfPropertyList != IntPtr.Zero)
                {
                    CoreFoundationNativeMethods.Release(cfPropertyList);
                }
                CoreFoundationNativeMethods.Release(cfUrl);
                return false;
            }

            // IntPtr.Zero and 0 pass no resource properties to write alongside the data and no
            // error code.
            bool result = CFConverter.CFURLWriteDataAndPropertiesToResource(cfUrl, cfData, IntPtr.Zero, 0);
            if (cfData != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfData);
            }
            if (cfPropertyList != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfPropertyList);
            }
            if (cfUrl != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfUrl);
            }
            if (zero != IntPtr.Zero)
            {
                CFConverter.FromCFObject(zero);
                CoreFoundationNativeMethods.Release(zero);
            }
            return result;
        }
        /// <summary>
        /// Writes a managed property list to XML formatted property list file.
        /// </summary>
        /// <param name="managedPropertyList">The managed property list for serialization</param>
        /// <param name="savePath">The file path to be saved.</param>
        /// <param name="format">The property list format.</param>
        /// <returns>True if succesed. Otherwise False.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool WriteManagedPropertyListToPlistFile(object managedPropertyList, string savePath, CFPropertyListFormat format)
        {
            // A null list returns false before anything is created. Exceptions from ToCFObject,
            // such as InvalidCastException for an unsupported type, are not caught and reach the
            // caller.
            if (managedPropertyList == null) return false;
            // The converted list is handed to WriteCFPropertyListToFile, which releases it, so
            // nothing is released here.
            IntPtr cfPropertyList = CFConverter.ToCFObject(managedPropertyList);
            bool result = CFConverter.WriteCFPropertyListToFile(cfPropertyList, savePath, format);
            return result;
        }
        /// <summary>
        /// Convert a XML Property List to Binary Format Property List.
        /// </summary>
        /// <param name="xmlPlistFilePath">Property List file path.</param>
        /// <returns>True if succesed. Otherwise False.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool XMLPlistToBinaryFile(string xmlPlistFilePath)
        {
            bool result = false;
            FileStream fileStream = null;
            try
            {
                // The file is parsed in whatever property-list format it holds, written in binary
                // to a temporary file and then copied over the original, which is replaced only
                // when that write succeeded. Every exception is swallowed and yields false.
                fileStream = System.IO.File.Open(xmlPlistFilePath, FileMode.Open, FileAccess.Read);
                IntPtr intPtr = CFConverter.StreamToCFData(fileStream);
                if (intPtr != IntPtr.Zero)
                {
                    if (fileStream != null)
                    {
                        // The stream is closed before the copy because File.Open with only a mode
                        // and an access opens without sharing, which would block overwriting the
                        // same file; the finally block closes it again, and closing an already
                        // closed stream does nothing.
                        fileStream.Close();
                    }
                    // GetTempFileName creates an empty file with a unique name, which the writer
                    // then overwrites; the temporary file is deleted whether the write succeeded
                    // or not, unless an exception from the copy skips that line.
                    string tempFileName = Path.GetTempFileName();
                    // WriteCFPropertyListToFile releases intPtr on every path after its URL is
                    // built, so it is not released here.
                    if (CFConverter.WriteCFPropertyListToFile(intPtr, tempFileName, CFPropertyListFormat.KCfPropertyListBinaryFormatV10))
                    {
                        System.IO.File.Copy(tempFileName, xmlPlistFilePath, true);
                        result = true;
                    }
                    System.IO.File.Delete(tempFileName);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Serialize the managed PropertyList into XML string.
        /// </summary>
        /// <param name="managedPropertyList">The managed code for serialization.</param>
        /// <returns>A XML formatted string. returns Empty string if failure happened.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string PropertyListToXMLString(object managedPropertyList)
        {
            // Only a null argument yields the empty string here; failures in ToCFObject or
            // CFPropertyListToBytes surface as exceptions, and the converted list is released
            // inside CFPropertyListToBytes.
            if (managedPropertyList == null)
            {
                return string.Empty;
            }
            return CFConverter.CFPropertyListToXmlString(CFConverter.ToCFObject(managedPropertyList));
        }

        /// <summary>
        /// Serializes in the XML format and decodes the bytes as UTF-8; the list passed in is
        /// released by CFPropertyListToBytes on success, so the caller must not release it again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string CFPropertyListToXmlString(IntPtr cfPropertyList)
        {
            byte[] xmlFormatPropertyListData = CFConverter.CFPropertyListToBytes(cfPropertyList, CFPropertyListFormat.KCfPropertyListXmlFormatV10);
            if (xmlFormatPropertyListData == null)
            {
                return string.Empty;
            }
            return Encoding.UTF8.GetString(xmlFormatPropertyListData);
        }
        /// <summary>
        /// Serialize the managed property list to XML data.
        /// </summary>
        /// <param name="managedPropertyList">The managed code for serialization</param>
        /// <returns>A byte array of XML property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetXMLFormatPropertyListBytes(object managedPropertyList)
        {
            // Null input returns null; otherwise the newly converted list is consumed by
            // CFPropertyListToBytes, and exceptions from either step propagate.
            if (managedPropertyList == null)
            {
                return null;
            }
            return CFConverter.CFPropertyListToXmlBytes(CFConverter.ToCFObject(managedPropertyList));
        }
        /// <summary>
        /// Serializes the CoreFoundation framework property list to XML data.
        /// </summary>
        /// <param name="cfPropertyList">The CoreFoundation property list.</param>
        /// <returns>A byte array of XML property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] CFPropertyListToXmlBytes(IntPtr cfPropertyList)
        {
            // On success the list passed in is released by CFPropertyListToBytes, so the caller
            // gives up its reference.
            return CFConverter.CFPropertyListToBytes(cfPropertyList, CFPropertyListFormat.KCfPropertyListXmlFormatV10);
        }
        /// <summary>
        /// Serialize the managed property list into a byte array as binary foramt.
        /// </summary>
        /// <param name="managedPropertyList">The managed code for serialization</param>
        /// <returns>A byte array of serialized binary format property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetBinaryFormatPropertyListBytes(object managedPropertyList)
        {
            // Mirrors GetXMLFormatPropertyListBytes with the binary format, with the same null
            // handling and ownership.
            if (managedPropertyList == null)
            {
                return null;
            }
            return CFConverter.CFPropertyListToBinaryBytes(CFConverter.ToCFObject(managedPropertyList));
        }
        /// <summary>
        /// Serialize the CoreFoundation property list into a byte array as binary foramt.
        /// </summary>
        /// <param name="cfPropertyList">The CoreFoundation code  for serialization.</param>
        /// <returns>A byte array of Binary format property list.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] CFPropertyListToBinaryBytes(IntPtr cfPropertyList)
        {
            return CFConverter.CFPropertyListToBytes(cfPropertyList, CFPropertyListFormat.KCfPropertyListBinaryFormatV10);
        }

        /// <summary>
        /// Asks the wrapper to serialize the list in format, copies the resulting bytes into a
        /// managed array, and then releases both the data and the list, so the caller's reference
        /// to the list is consumed on success. A zero list throws ArgumentNullException with the
        /// parameter name from resource id 3210, and a failed serialization throws Exception with
        /// the message from id 3282.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] CFPropertyListToBytes(IntPtr cfPropertyList, CFPropertyListFormat format)
        {
            if (cfPropertyList == IntPtr.Zero)
            {
                throw new ArgumentNullException(ResourceStrings.StringLookup.GetString(3210));
            }
            IntPtr zero = IntPtr.Zero;
            IntPtr cfData = CoreFoundationNativeMethods.CreatePropertyListData(CoreFoundationNativeMethods.NullHandle, cfPropertyList, format, 0u, zero);
            if (cfData == IntPtr.Zero)
            {
                throw new Exception(ResourceStrings.StringLookup.GetString(3282));
            }
            // The whole range is copied in one call: for 200 bytes of data the range is (0, 200)
            // and the array has 200 elements.
            int num = CFConverter.CFDataGetLength(cfData);
            byte[] array = new byte[num];
            CFConverter.CFDataGetBytes(cfData, new TextRange(0, num), array);
            if (cfData != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfData);
            }
            if (cfPropertyList != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfPropertyList);
            }
            if (zero != IntPtr.Zero)
            {
                CFConverter.FromCFObject(zero);
                CoreFoundationNativeMethods.Release(zero);
            }
            return array;
        }

        /// <summary>
        /// Locates the Apple Application Support folder.
        /// </summary>
        public static string AppleApplicationSupportFolder
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Nothing is cached, because text starts empty; each read runs the lookup below
                // and can return null when neither the environment nor the registry gives a path.
                string text = string.Empty;
                if (string.IsNullOrEmpty(text))
                {
                    text = CFConverter.ObtainAppleApplicationSupportFolder();
                }
                return text;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ObtainAppleApplicationSupportFolder()
        {
            // Let E be the variable named by id 3462, S the subfolder from id 3518 and V the value
            // named by id 3622 under the LocalMachine key from id 3528. With E and V both present
            // the result is Path.Combine(E, S), then the separator from id 3646, then V; with only
            // E it is Path.Combine(E, S); with only V it is V.
            string basePath = Environment.GetEnvironmentVariable(ResourceStrings.StringLookup.GetString(3462));
            if (basePath != null)
            {
                basePath = Path.Combine(basePath, ResourceStrings.StringLookup.GetString(3518));
            }
            // The key is closed as soon as its value is read. When the key exists but lacks the
            // value, the result is Path.Combine(E, S) or null with no fallback; the common-data
            // lookup runs only when the key is absent and E is unset.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.StringLookup.GetString(3528));
            if (registryKey != null)
            {
                string registryValue = registryKey.GetValue(ResourceStrings.StringLookup.GetString(3622)) as string;
                registryKey.Close();
                if (registryValue == null)
                {
                    return basePath;
                }
                if (basePath != null)
                {
                    return basePath + ResourceStrings.StringLookup.GetString(3646) + registryValue;
                }
                return registryValue;
            }
            else
            {
                if (basePath == null)
                {
                    basePath = CFConverter.ObtainCommonApplicationDataPath();
                }
                return basePath;
            }
        }

        /// <summary>
        /// Follows the same pattern with the variable from id 3652 and the key and value from ids
        /// 3692 and 3804, and reuses the subfolder and separator ids 3518 and 3646. The registry
        /// value is trimmed to its directory first, so a value of D:\x\y\z.dll contributes D:\x\y.
        /// With no key or no value it returns Path.Combine(E, S), or null when the variable is
        /// unset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ObtainCommonApplicationDataPath()
        {
            string basePath = Environment.GetEnvironmentVariable(ResourceStrings.StringLookup.GetString(3652));
            if (basePath != null)
            {
                basePath = Path.Combine(basePath, ResourceStrings.StringLookup.GetString(3518));
            }
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.StringLookup.GetString(3692));
            if (registryKey == null)
            {
                return basePath;
            }
            string registryValue = registryKey.GetValue(ResourceStrings.StringLookup.GetString(3804)) as string;
            registryKey.Close();
            if (registryValue == null)
            {
                return basePath;
            }
            registryValue = Path.GetDirectoryName(registryValue);
            if (basePath != null)
            {
                return basePath + ResourceStrings.StringLookup.GetString(3646) + registryValue;
            }
            return registryValue;
        }


    }
}
