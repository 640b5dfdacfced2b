/*
 * Mirrors CoreFoundation values for interop: property list formats and mutability, URL path
 * styles, the UTF-8 string encoding and a sequential date record.
 */
namespace MileLia.CFLib
{
	public enum CFPropertyListFormat
	{
		KCfPropertyListXmlFormatV10 = 100,
		KCfPropertyListBinaryFormatV10 = 200
	}

	public enum CFPropertyListMutabilityOptions
	{
		KCfPropertyListImmutable = 0
	}
}

namespace CoreFoundationTypes
{
	internal static class CFStringEncodingKind
	{
		internal enum UrlPathStyle
		{
			PosixPathStyle = 0,
			WindowsPathStyle = 2
		}
	}

	internal static class CFStringEnums
	{
		internal enum StringEncoding : uint
		{
			UTF8 = 0x08000100
		}
	}

	/// <summary>
	/// 16 bytes, as CoreFoundation lays it out: a 32-bit year, four bytes and a double.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
	internal struct CFGregorianDate
	{
		public int year;
		public byte month;
		public byte day;
		public byte hour;
		public byte minute;
		/// <summary>
		/// Sequential layout puts the double at offset 8, after the 4-byte int and the four single
		/// bytes: 4 + 4 + 8 = 16.
		/// </summary>
		public double second;
	}
}
