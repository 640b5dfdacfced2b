using System;
using System.IO;
using System.Net;
using System.Text;

namespace TorlaTec.Http
{
	public class HttpUnity
	{
		/// <summary>
		/// The server's address, set by the host program; each call's path is joined to it.
		/// </summary>
		public static string ServerUrl = "http://127.0.0.1/";

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal string PostWithRetry(string url, string body)
		{
			string text = string.Empty;
			for (int i = 0; i < 3; i++)
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(ServerUrl), url));
				httpWebRequest.Method = Resources.StringTable.kCefgyOXDu(190);
				httpWebRequest.ContentType = Resources.StringTable.kCefgyOXDu(202);
				httpWebRequest.KeepAlive = false;
				httpWebRequest.Proxy = null;
				httpWebRequest.Timeout = 20000;
				httpWebRequest.ContentLength = (long)Encoding.UTF8.GetByteCount(body);
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				Stream stream = null;
				Stream stream2 = null;
				try
				{
					try
					{
						using (stream = httpWebRequest.GetRequestStream())
						{
							stream.Write(bytes, 0, bytes.Length);
						}
						using (Stream responseStream = ((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream())
						{
							stream2 = responseStream;
							StreamReader streamReader = new StreamReader(stream2);
							text = streamReader.ReadToEnd();
							bool flag = !string.IsNullOrEmpty(text);
							if (flag)
							{
								break;
							}
						}
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					bool flag2 = stream != null;
					if (flag2)
					{
						stream.Close();
						stream.Dispose();
					}
					bool flag3 = stream2 != null;
					if (flag3)
					{
						stream2.Close();
						stream2.Dispose();
					}
				}
			}
			return text;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal string DownloadStringWithRetry(string url)
		{
			string result;
			using (WebClient webClient = new WebClient())
			{
				webClient.Headers.Add(Resources.StringTable.kCefgyOXDu(272), Resources.StringTable.kCefgyOXDu(202));
				webClient.Encoding = Encoding.UTF8;
				string text = string.Empty;
				for (int i = 0; i < 6; i++)
				{
					try
					{
						string text2 = webClient.DownloadString(new Uri(new Uri(ServerUrl), url));
						text = text2;
						bool flag = !string.IsNullOrEmpty(text2);
						if (flag)
						{
							break;
						}
					}
					catch (Exception)
					{
					}
				}
				result = text;
			}
			return result;
		}
	}
}
