// Calls each ApiRequest method once against the server named in App.config and prints what came back.
// Usage: TorlaTecExample.exe [BUNDLEID SERIAL [SECRET]]  (the secret overrides App.config's)
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using TorlaTec.Core;
using TorlaTec.Http;
using TorlaTec.Interface;

internal static class Program
{
	private static void Main(string[] args)
	{
		var settings = ConfigurationManager.AppSettings;
		// ApiRequest reads all of these at call time, so they must be set before the first call
		// below.
		HttpUnity.ServerUrl = settings["ServerUrl"];
		ApiRequest.RawQueryUrl = settings["RawQueryUrl"];
		ApiRequest.AppKey = settings["AppKey"];
		// A third argument replaces App.config's secret. With two or fewer arguments, App.config's
		// secret is used.
		ApiRequest.AppSecret = args.Length > 2 ? args[2] : settings["AppSecret"];
		SecurityCore.Des3Iv = settings["Des3Iv"];
		ApiRequest.AppVersion = settings["AppVersion"];
		ApiRequest.SDKVersion = settings["SDKVersion"];
		ApiRequest.Lang = settings["Lang"];
		// Defaults apply only when an argument is absent, so a lone bundle id keeps the default
		// serial.
		string bundleId = args.Length > 0 ? args[0] : "com.example.notes";
		string serial = args.Length > 1 ? args[1] : "F2LXK0ABCDEF";
		var api = ApiRequest.Instance;
		Show("GetAppDetailByBundleid", api.GetAppDetailByBundleid(bundleId));
		Show("CheckBundleids", api.CheckBundleids(new List<Dictionary<string, string>> { new Dictionary<string, string> { { "bundleId", bundleId } } }));
		Show("Feedback", api.Feedback("example feedback", "example-device"));
		Show("MireLixResign", api.MireLixResign(bundleId));
		Show("CheckAppRecovery", api.CheckAppRecovery(bundleId));
		// A missing AppVersion key gives null, because AppSettings returns null for absent keys.
		Show("MirelixStartCall", api.MirelixStartCall("example-device", "8.1.2", settings["AppVersion"]));
		Show("UpdateNewVersion", api.UpdateNewVersion(settings["AppVersion"]));
		Show("GetCertValid", api.GetCertValid());
		Show("QueryAppleSn", api.QueryAppleSn(serial));
		Show("QueryRawBySerial", api.QueryRawBySerial(serial));
	}

	private static void Show(string call, object result)
	{
		// A null result prints as "null", so a failed call still shows a line.
		Console.WriteLine($"{call}: {JsonConvert.SerializeObject(result)}");
	}
}
