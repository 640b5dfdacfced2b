/*
 * Signs, alters and expires payloads with SecurityCore and checks that TryGetVerifiedData returns
 * null for each kind of change. The assembly attribute turns off parallel runs for every test,
 * since SecurityCore.Des3Iv and the ApiRequest settings are static and shared. HiddenName reads a
 * private static string field by reflection, so the tests can use the payload's key names without
 * writing them out.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using TorlaTec.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaTec.Tests
{
	public class SecurityCoreTests
	{
		// Made up: the built-in IV comes from the hidden table.
		internal const string Iv = "ivivivi8";
		private const string Key = "0123456789abcdefghijklmn";

		public SecurityCoreTests()
		{
			SecurityCore.Des3Iv = Iv;
		}

		private static string HiddenName(string field)
		{
			return (string)typeof(SecurityCore).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		[Fact]
		public void SignedPayloadReadsBackVerified()
		{
			string payload = SecurityCore.CreateStringPayload(new Dictionary<string, string> { { "bundleId", "com.example.notes" } }, "app", Key);
			Dictionary<string, object> data = SecurityCore.TryGetVerifiedData(payload, "app", Key);
			Assert.Equal("com.example.notes", data["bundleId"]);
			// The wrong key has the same length, so the failure comes from its content, not its
			// size.
			Assert.Null(SecurityCore.TryGetVerifiedData(payload, "app", "nmlkjihgfedcba9876543210"));
		}

		[Fact]
		public void ChangedSignatureGivesNull()
		{
			string payload = SecurityCore.CreateStringPayload(new Dictionary<string, string> { { "msg", "hello" } }, "app", Key);
			var signed = JsonConvert.DeserializeObject<Dictionary<string, string>>(SecurityCore.DecodeBase64(payload));
			string verify = HiddenName("VerifyName");
			// Drops the first character and appends one, so the signature keeps its length but no
			// longer matches.
			signed[verify] = signed[verify].Substring(1) + "0";
			Assert.Null(SecurityCore.TryGetVerifiedData(SecurityCore.EncodeBase64(JsonConvert.SerializeObject(signed)), "app", Key));
		}

		[Fact]
		public void ExpiredPayloadGivesNull()
		{
			// An hour back: the check reads the time through a float, which rounds it to 128 s steps.
			int past = (int)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds - 3600;
			var data = new Dictionary<string, string> { { "msg", "hello" }, { HiddenName("ExpiredDate"), past.ToString() } };
			MethodInfo create = typeof(SecurityCore).GetMethod("CreatePayload", BindingFlags.NonPublic | BindingFlags.Static);
			string payload = (string)create.Invoke(null, new object[] { data, "app", Key });
			// Decryption alone accepts the expired payload; only the verified read rejects it.
			Assert.NotNull(SecurityCore.DecryptAndDeserialize<Dictionary<string, object>>(payload, "app", Key));
			Assert.Null(SecurityCore.TryGetVerifiedData(payload, "app", Key));
		}
	}
}
