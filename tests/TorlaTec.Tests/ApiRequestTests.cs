/*
 * Runs ApiRequest against a TorlaTecServer.Server that is started once for the class on a free
 * loopback port, and reads both its answers and the request log it writes. ServerFixture owns that
 * server and the log file. Before every test, the test class constructor points the static
 * HttpUnity and ApiRequest settings at the server, so a test that changes a setting does not carry
 * it into the next one. The tests cover known ids, unknown ids that give null, and a wrong secret
 * or an absent server that give null or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TorlaTec.Http;
using TorlaTec.Interface;
using Xunit;

namespace TorlaTec.Tests
{
	public sealed class ServerFixture : IDisposable
	{
		public readonly string CallLog = Path.GetTempFileName();
		public readonly string Url;
		private readonly TorlaTecServer.Server server;

		public ServerFixture()
		{
			// Port 0 makes the system pick a free port; the listener is then stopped so the server
			// can bind that port itself.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			server = new TorlaTecServer.Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "torlatec-server-data.json"), CallLog);
			server.Start();
			// The trailing slash matters, since RawQueryUrl is built by appending jq.
			Url = $"http://127.0.0.1:{port}/";
		}

		public void Dispose()
		{
			server.Stop();
			File.Delete(CallLog);
		}
	}

	public class ApiRequestTests : IClassFixture<ServerFixture>
	{
		private readonly ServerFixture fixture;
		private readonly ApiRequest api = ApiRequest.Instance;

		public ApiRequestTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			HttpUnity.ServerUrl = fixture.Url;
			ApiRequest.RawQueryUrl = fixture.Url + "jq";
			ApiRequest.AppKey = "test-app";
			// The same 24-character key that SecurityCoreTests signs with.
			ApiRequest.AppSecret = "0123456789abcdefghijklmn";
			ApiRequest.AppVersion = "3.1.0";
			ApiRequest.SDKVersion = "8.1";
			ApiRequest.Lang = "en";
			TorlaTec.Core.SecurityCore.Des3Iv = SecurityCoreTests.Iv;
		}

		[Fact]
		public void GetAppDetailByBundleid()
		{
			var app = api.GetAppDetailByBundleid("com.example.notes");
			Assert.Equal(("Notes Example", "2.4.1", "http://127.0.0.1/icons/notes.png"), (app.Name, app.Version, app.Icon));
			Assert.Null(api.GetAppDetailByBundleid("com.example.unknown"));
		}

		[Fact]
		public void CheckBundleids()
		{
			var apps = api.CheckBundleids(new List<Dictionary<string, string>>
			{
				new Dictionary<string, string> { { "bundleId", "com.example.weather" } },
				new Dictionary<string, string> { { "bundleId", "com.example.unknown" } }
			}).ToList();
			// The unknown bundle id is dropped rather than returned empty.
			Assert.Single(apps);
			Assert.Equal(("Weather Example", "1.0.7", "com.example.weather"), (apps[0].Name, apps[0].Version, apps[0].BundleId));
		}

		[Fact]
		public void FeedbackAndStartCallAreRecorded()
		{
			Assert.True(api.Feedback("the install hangs", "device-1"));
			Assert.True(api.MirelixStartCall("device-1", "8.1.2", "3.1.0"));
			string log = File.ReadAllText(fixture.CallLog);
			Assert.Contains("/feed/feedback.json", log);
			Assert.Contains("the install hangs", log);
			// The log shows the Lang value sent under the systemVersion field.
			Assert.Contains("\"systemVersion\":\"en\"", log);
			Assert.Contains("/stats/start.json", log);
		}

		[Fact]
		public void MireLixResignAndCheckAppRecovery()
		{
			Assert.Equal("http://127.0.0.1/resign/notes.plist", api.MireLixResign("com.example.notes")["appPlistUrl"]);
			Assert.Equal("http://127.0.0.1/recovery/notes.mobileprovision", api.CheckAppRecovery("com.example.notes")["mobileProfileUrl"]);
			Assert.Null(api.MireLixResign("com.example.unknown"));
		}

		[Fact]
		public void UpdateNewVersionAndCertValid()
		{
			var update = api.UpdateNewVersion("3.1.0");
			Assert.Equal("3.2.0", update["Version"]);
			Assert.Equal("http://127.0.0.1/download/tool-3.2.0.zip", update["downloadURL"]);
			Assert.True(api.GetCertValid());
		}

		[Fact]
		public void QueryAppleSnAndRawBySerial()
		{
			var info = api.QueryAppleSn("F2LXK0ABCDEF");
			Assert.Equal(("IPHONE 6 GRAY 64GB", "354400061234567", "64GB"), (info.PartDescr, info.ApImeiNum, info.Size));
			Assert.Null(api.QueryAppleSn("UNKNOWN00000"));
			Assert.Contains("\"SerialId\":\"F2LXK0ABCDEF\"", api.QueryRawBySerial("F2LXK0ABCDEF"));
		}

		[Fact]
		public void WrongSecretIsRefused()
		{
			// The instance is shared, but the constructor sets the secret again before the next
			// test.
			ApiRequest.AppSecret = "nmlkjihgfedcba9876543210";
			Assert.Null(api.GetAppDetailByBundleid("com.example.notes"));
			Assert.Null(api.UpdateNewVersion("3.1.0"));
			Assert.False(api.Feedback("refused", "device-1"));
		}

		[Fact]
		public void NoServerGivesNullAndFalse()
		{
			// Nothing listens on port 1, so the failed connection gives null and false instead of
			// an exception.
			HttpUnity.ServerUrl = "http://127.0.0.1:1/";
			Assert.Null(api.GetAppDetailByBundleid("com.example.notes"));
			Assert.False(api.GetCertValid());
		}
	}
}
