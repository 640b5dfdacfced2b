// Stand-in for the tool's own server, which cannot be had here. It serves on 127.0.0.1 the endpoints that
// TorlaTec.Interface.ApiRequest calls, checks each signed appParams with the library's own SecurityCore and
// answers from a JSON data file read at start (see ../torlatec-server-data.json).
// Usage: TorlaTecServer.exe PORT DATAFILE [CALLLOG]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TorlaTec.Core;

namespace TorlaTecServer
{
	public class Server
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly JObject data;
		private readonly string callLog;

		public Server(int port, string dataFile, string callLog)
		{
			data = JObject.Parse(File.ReadAllText(dataFile));
			this.callLog = callLog;
			SecurityCore.Des3Iv = (string)data["des3Iv"];
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		}

		public static void Main(string[] args)
		{
			var server = new Server(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : "calls.log");
			server.Start();
			Console.WriteLine($"listening on 127.0.0.1:{args[0]}");
			System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			new System.Threading.Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); } catch (Exception) { return; }
					try { Reply(context); } catch (Exception) { context.Response.Abort(); }
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void Reply(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			// The client sends its base64 payload unescaped, so it is taken raw, never URL-decoded.
			string raw = path == "/app/update.json" ? context.Request.Url.Query.TrimStart('?') : body;
			JObject answer = path == "/app/getcertvalid.json" ? Ok("respCode", new JObject { ["valid"] = data["certValid"] }) : Answer(path, raw);
			byte[] bytes = Encoding.UTF8.GetBytes(answer == null ? RawSerial(raw) : answer.ToString(Formatting.None));
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		// The raw serial query: "b=SERIAL" answers the serial's warranty record as it stands in the data file.
		private string RawSerial(string body)
		{
			string serial = body.StartsWith("b=") ? body.Substring(2) : body;
			return data["warranty"][serial]?.ToString(Formatting.None) ?? "";
		}

		private JObject Answer(string path, string raw)
		{
			string code = path == "/app/update.json" ? "respCode" : "resCode";
			if (!path.EndsWith(".json"))
			{
				return null;
			}
			Dictionary<string, object> args = raw.StartsWith("appParams=") ? SecurityCore.TryGetVerifiedData(raw.Substring("appParams=".Length), null, (string)data["appSecret"]) : null;
			if (args == null || args.Count == 0)
			{
				return Fail(code);
			}
			string Arg(string name) => args.TryGetValue(name, out object v) ? v?.ToString() : null;
			JToken Lookup(string table, string id) => id == null ? null : data[table]?[id];
			switch (path)
			{
				case "/app/appinfowithbundleid.json":
					return Ok(code, Lookup("apps", Arg("bundleId")));
				case "/vapp/getAppsInfoByBundleids.json":
					var list = new JArray();
					foreach (JToken app in JArray.Parse(Arg("appsArray") ?? "[]"))
					{
						if (Lookup("apps", (string)app["bundleId"]) is JObject found)
						{
							list.Add(new JObject { ["name"] = found["name"], ["Version"] = found["version"], ["icon"] = found["icon"], ["bundleId"] = app["bundleId"] });
						}
					}
					return Ok(code, list);
				case "/feed/feedback.json":
				case "/stats/start.json":
					File.AppendAllText(callLog, path + " " + JsonConvert.SerializeObject(args) + Environment.NewLine);
					return Ok(code, new JObject());
				case "/app/revoke.json":
					return Ok(code, Lookup("resign", Arg("bundleId")));
				case "/app/checkexpire.json":
					return Ok(code, Lookup("recovery", Arg("bundleId")));
				case "/app/update.json":
					return Ok(code, data["latest"]);
				case "/vapp/findapplesn.json":
					return Ok(code, Lookup("warranty", Arg("appleSn")));
			}
			return Fail(code);
		}

		private static JObject Ok(string code, JToken info)
		{
			return info == null || info.Type == JTokenType.Null ? Fail(code) : new JObject { [code] = 1, ["appInfo"] = info };
		}

		private static JObject Fail(string code)
		{
			return new JObject { [code] = 0 };
		}
	}
}
