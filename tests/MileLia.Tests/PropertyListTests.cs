/*
 * Round-trips one sample property list through CFConverter and iPhoneFramewave in XML and binary
 * form: in memory, through a non-seekable stream and through a temporary file. Each result is
 * checked against that sample by AssertSample. Sample builds a fresh dictionary on every call, so
 * no test can change another's expected values. Malformed bytes and a missing file must give null
 * rather than throw, and the last test pins how booleans behave in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using MileLia.CFLib;
using Xunit;

namespace MileLia.Tests
{
	/// <summary>
	/// Property lists through CFConverter and the CoreFoundation stand-in.
	/// </summary>
	public class PropertyListTests
	{
		private static Dictionary<object, object> Sample()
		{
			return new Dictionary<object, object>
			{
				{ "Name", "iPhone de Zoë ✓" },
				{ "Count", 42 },
				{ "Capacity", 64000000000L },
				{ "Ratio", 0.625 },
				{ "Blob", new byte[] { 0, 1, 2, 254, 255 } },
				{ "Taken", new DateTime(2015, 3, 2, 14, 30, 5) },
				{ "Items", new object[] { "a", 7, new Dictionary<object, object> { { "Nested", -3 } } } }
			};
		}

		private static void AssertSample(object read)
		{
			var dict = Assert.IsType<Dictionary<object, object>>(read);
			var expected = Sample();
			Assert.Equal(expected.Count, dict.Count);
			foreach (string key in new[] { "Name", "Count", "Capacity", "Ratio", "Blob", "Taken" })
			{
				// Values are compared as boxed objects, so 42 read back as a long instead of an
				// int would fail; the int, long and double entries must keep their types, and the
				// DateTime must match to the tick.
				Assert.Equal(expected[key], dict[key]);
			}
			// Items is checked element by element because its third element is a dictionary, which
			// is compared only by its one key.
			var items = Assert.IsType<object[]>(dict["Items"]);
			Assert.Equal(new object[] { "a", 7 }, new[] { items[0], items[1] });
			Assert.Equal(-3, ((Dictionary<object, object>)items[2])["Nested"]);
		}

		[Fact]
		public void XmlAndBinaryRoundTrips()
		{
			byte[] xml = CFConverter.GetXMLFormatPropertyListBytes(Sample());
			Assert.Contains("<key>Capacity</key>", Encoding.UTF8.GetString(xml));
			AssertSample(CFConverter.ManagedPropertyListFromXMLData(xml));
			byte[] binary = CFConverter.GetBinaryFormatPropertyListBytes(Sample());
			Assert.Equal("bplist00", Encoding.ASCII.GetString(binary, 0, 8));
			// The binary bytes go through the same reader as the XML, so that reader must tell the
			// format from the bytes themselves.
			AssertSample(CFConverter.ManagedPropertyListFromXMLData(binary));
			// A stream that cannot seek is read for the given length only.
			var packed = new MemoryStream();
			// leaveOpen is true, so disposing the GZipStream writes its footer without closing
			// packed, which is then rewound and read.
			using (var gzip = new GZipStream(packed, CompressionMode.Compress, true))
			{
				gzip.Write(binary, 0, binary.Length);
				// Three extra bytes follow the plist in the compressed data, so a read past
				// binary.Length would take them in.
				gzip.Write(new byte[] { 1, 2, 3 }, 0, 3);
			}
			packed.Position = 0;
			using (var unpacked = new GZipStream(packed, CompressionMode.Decompress))
			{
				AssertSample(CFConverter.FromCFObject(CFConverter.StreamToCFDataWithLength(unpacked, binary.Length)));
			}
		}

		[Fact]
		public void FileRoundTrips()
		{
			string path = Path.GetTempFileName();
			try
			{
				Assert.True(iPhoneFramewave.SaveManagedObjectToXMLPlist(Sample(), path));
				Assert.StartsWith("<?xml", File.ReadAllText(path));
				AssertSample(iPhoneFramewave.ManagedObjectFromPlistFile(path));
				// Another reader has the file open and lets others only read it.
				using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					AssertSample(iPhoneFramewave.ManagedObjectFromPlistFile(path));
				}
				Assert.True(CFConverter.XMLPlistToBinaryFile(path));
				Assert.Equal("bplist00", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 8));
				AssertSample(iPhoneFramewave.ManagedObjectFromPlistFile(path));
				Assert.True(iPhoneFramewave.SaveManagedObjectToBinaryPlist(Sample(), path));
				AssertSample(iPhoneFramewave.ManagedObjectFromPlistFile(File.ReadAllBytes(path)));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void MalformedBytesGiveNull()
		{
			// An unclosed XML document, a binary header with no valid body, an empty array and a
			// path that does not exist each give null instead of an exception.
			Assert.Null(CFConverter.ManagedPropertyListFromXMLData(Encoding.UTF8.GetBytes("<plist><dict><key>a</key>")));
			Assert.Null(CFConverter.ManagedPropertyListFromXMLData(Encoding.ASCII.GetBytes("bplist00 truncated")));
			Assert.Null(CFConverter.ManagedPropertyListFromXMLData(new byte[0]));
			Assert.Null(iPhoneFramewave.ManagedObjectFromPlistFile("/nonexistent/file.plist"));
		}

		[Fact]
		public void BooleansParseToBooleansButTheTrueConstantIsHidden()
		{
			// The true constant is looked up by names the hidden table holds, so every parsed
			// boolean reads back false, and a managed boolean has no CF value to write.
			var read = (Dictionary<object, object>)CFConverter.ManagedPropertyListFromXMLPlistString("<plist><dict><key>On</key><true/></dict></plist>");
			Assert.IsType<bool>(read["On"]);
			// The whole On entry is left out of the XML, while the string entry beside it is still
			// written.
			Assert.DoesNotContain("On", CFConverter.PropertyListToXMLString(new Dictionary<object, object> { { "On", true }, { "Off", "x" } }));
		}
	}
}
