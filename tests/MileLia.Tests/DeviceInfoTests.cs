using MileLia;
using Xunit;

namespace MileLia.Tests
{
	public class DeviceInfoTests
	{
		[Fact]
		public void DeviceTypeTextNamesKnownModelsAndMarksUnknownRecoveryDevices()
		{
			// A known model is named in any mode. An unknown one keeps its raw type over USB and
			// gets the fixed recovery text only in Recovery mode.
			Assert.Equal("iPhone 6", iDeviceInfo.ResolveDeviceTypeText("iPhone7,2", ConnectMode.USB));
			Assert.Equal("iPhone 6", iDeviceInfo.ResolveDeviceTypeText("iPhone7,2", ConnectMode.Recovery));
			Assert.Equal("iPhone9,9", iDeviceInfo.ResolveDeviceTypeText("iPhone9,9", ConnectMode.USB));
			Assert.Equal("恢复模式", iDeviceInfo.ResolveDeviceTypeText("iPhone9,9", ConnectMode.Recovery));
		}

		[Fact]
		public void SearchXmlByKeyTakesTheNextStringAfterTheKey()
		{
			// The first <string> after the key is taken even past other elements, and trimmed. A
			// key passed with its own tag, or a missing key, gives "".
			string xml = "<dict><key>Name</key><integer>1</integer><string> Phone </string></dict>";
			Assert.Equal("Phone", PublicModule.SearchXmlByKey(xml, "Name"));
			Assert.Equal("", PublicModule.SearchXmlByKey("<key>Name</key><string>x</string>", "<key>Name"));
			Assert.Equal("", PublicModule.SearchXmlByKey(xml, "Missing"));
		}
	}
}
