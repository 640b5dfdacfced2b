/*
 * Sends requests to the server named by ServerUrl and retries on empty or failed responses.
 * PostWithRetry posts a UTF-8 body up to three times, and DownloadStringWithRetry fetches up to
 * six times. Both swallow every exception and return the last text read, which may be empty.
 */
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
				httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(body);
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
							if (!string.IsNullOrEmpty(text))
							{
								// Break exits the retry loop, but the finally block still runs and
								// closes both streams.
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
					if (stream != null)
					{
						stream.Close();
						stream.Dispose();
					}
					if (stream2 != null)
					{
						stream2.Close();
						stream2.Dispose();
					}
				}
			}
			return text;
		}

		/// <summary>
		/// One WebClient and its header serve all six attempts; an empty response or an exception
		/// moves on to the next attempt.
		/// </summary>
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
						text = webClient.DownloadString(new Uri(new Uri(ServerUrl), url));
						if (!string.IsNullOrEmpty(text))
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
