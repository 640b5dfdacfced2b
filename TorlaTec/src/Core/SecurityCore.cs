/*
 * Turns a dictionary into a signed, Triple-DES-encrypted, Base64 text envelope and reads it back.
 * To create one, an expiry stamp is added, and the dictionary is serialized to JSON and encrypted.
 * The ciphertext is wrapped with an MD5 signature in a three-entry JSON dictionary, which is then
 * Base64-encoded. Reading reverses each step and rejects the envelope when the signature doesn't
 * match or the expiry has passed. All state is static: the envelope's entry names and the IV come
 * from the static constructor, and EncryptedKeyString serves as the cipher key whenever a caller
 * passes a null key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorlaTec.Core
{
	public class SecurityCore
	{
		/// <summary>
		/// Name of the envelope entry that holds the signature; like AppKey, ExpiredDate and
		/// DataName, it is a dictionary key name, not a secret value.
		/// </summary>
		protected static string VerifyName;

		/// <summary>
		/// Despite its name this is the entry name under which MD5 of the app key is stored; the
		/// app key itself arrives as the appKey parameter.
		/// </summary>
		protected static string AppKey;

		/// <summary>
		/// Name of the entry carrying the expiry timestamp; AddStringExpiry and AddObjectExpiry
		/// write under the same string-table entry, so IsNotExpired finds what they add.
		/// </summary>
		protected static string ExpiredDate;

		protected static string DataName;

		/// <summary>
		/// Fallback cipher key, used by CreatePayload and DecryptAndDeserialize whenever their key
		/// argument is null.
		/// </summary>
		public static string EncryptedKeyString;

		/// <summary>
		/// IV for both Triple-DES directions; its UTF-8 bytes are used as-is, so the encrypting and
		/// decrypting sides must share it.
		/// </summary>
		public static string Des3Iv;

		/// <summary>
		/// Cached delegate to AppendHexByte, created on the first ComputeMd5Hex call and reused
		/// afterwards.
		/// </summary>
		private static Func<string, byte, string> hexAppender;

		/// <summary>
		/// Order matters: the JSON is encrypted first and the ciphertext is then signed, so
		/// CheckDataDic can verify the signature before anything is decrypted.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string CreatePayload(object data, string appKey, string key)
		{
			string text = (key == null) ? SecurityCore.EncryptedKeyString : key;
			string value = JsonConvert.SerializeObject(data);
			string text2 = SecurityCore.EncryptTripleDes(value, text);
			Dictionary<string, string> value2 = SecurityCore.CreateSignedDictionary(text2, appKey, text);
			string value3 = JsonConvert.SerializeObject(value2);
			return SecurityCore.EncodeBase64(value3);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string CreateStringPayload(Dictionary<string, string> inputDic, string appKey, string key)
		{
			// Mutates the caller's dictionary; Dictionary.Add throws ArgumentException if the
			// expiry entry is already present, so the same dictionary cannot be passed through
			// twice.
			SecurityCore.AddStringExpiry(inputDic);
			return SecurityCore.CreatePayload(inputDic, appKey, key);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string CreateObjectPayload(Dictionary<string, object> inputDic, string appKey, string key)
		{
			SecurityCore.AddObjectExpiry(inputDic);
			return SecurityCore.CreatePayload(inputDic, appKey, key);
		}

		/// <summary>
		/// Returns the dictionary only when decryption, the signature check and the expiry check
		/// all pass, and null for any such failure; malformed Base64 or JSON still throws from
		/// DecryptAndDeserialize.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static Dictionary<string, object> TryGetVerifiedData(string payload, string appKey, string key)
		{
			Dictionary<string, object> result = SecurityCore.DecryptAndDeserialize<Dictionary<string, object>>(payload, appKey, key);
			bool flag = result != null && SecurityCore.IsNotExpired<object>(result);
			Dictionary<string, object> result2;
			if (flag)
			{
				result2 = result;
			}
			else
			{
				result2 = null;
			}
			return result2;
		}

		/// <summary>
		/// Each rejection path returns default(T), which reference-type callers see as null. The
		/// payload is Base64-decoded before any check, so text that isn't Base64 throws
		/// FormatException instead.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static T DecryptAndDeserialize<T>(string payload, string appKey, string key)
		{
			string text = (key == null) ? SecurityCore.EncryptedKeyString : key;
			string text2 = SecurityCore.DecodeBase64(payload);
			Dictionary<string, string> dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(text2);
			bool flag = dictionary == null;
			T result;
			if (flag)
			{
				result = default(T);
			}
			else
			{
				// The signature is checked on the still-encrypted data, so a tampered envelope is
				// rejected without being decrypted.
				bool flag2 = !SecurityCore.CheckDataDic<string>(dictionary, text);
				if (flag2)
				{
					result = default(T);
				}
				else
				{
					// CheckDataDic has confirmed that this entry exists, so the indexer cannot
					// throw KeyNotFoundException here.
					string cipherText = dictionary[SecurityCore.DataName];
					string text3 = SecurityCore.DecryptTripleDes(cipherText, text);
					bool flag3 = text3 == null;
					if (flag3)
					{
						result = default(T);
					}
					else
					{
						T t2 = JsonConvert.DeserializeObject<T>(text3);
						bool flag4 = t2 == null;
						if (flag4)
						{
							result = default(T);
						}
						else
						{
							result = t2;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Requires all three entries, then recomputes MD5(stored app-key hash + key + data) and
		/// compares it as a string with the stored signature. Since CreateSignedDictionary stores
		/// MD5(appKey) in that entry, this reproduces its MD5(MD5(appKey) + key + data).
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected static bool CheckDataDic<T>(Dictionary<string, T> dataDic, string key)
		{
			bool flag = dataDic.ContainsKey(SecurityCore.DataName) && dataDic.ContainsKey(SecurityCore.VerifyName) && dataDic.ContainsKey(SecurityCore.AppKey);
			if (flag)
			{
				string a = SecurityCore.ComputeMd5Hex(dataDic[SecurityCore.AppKey] + key + dataDic[SecurityCore.DataName]);
				bool flag2 = dataDic[SecurityCore.VerifyName].ToString() == a;
				return flag2;
			}
			return false;
		}

		/// <summary>
		/// A missing expiry entry counts as expired. The stored text is parsed as a float and
		/// truncated to int, and a stamp equal to the current second still passes because the test
		/// is &gt;=.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool IsNotExpired<T>(Dictionary<string, T> dataDic)
		{
			bool flag = dataDic.ContainsKey(SecurityCore.ExpiredDate);
			if (flag)
			{
				int num = (int)float.Parse(dataDic[SecurityCore.ExpiredDate].ToString());
				int num2 = SecurityCore.GetUnixTimestamp();
				bool flag2 = num >= num2;
				return flag2;
			}
			return false;
		}

		/// <summary>
		/// Whole seconds between the Unix epoch and DateTime.Now, read from the local clock; the
		/// int cast drops fractions.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static int GetUnixTimestamp()
		{
			DateTime now = DateTime.Now;
			DateTime d = new DateTime(1970, 1, 1);
			TimeSpan timeSpan = now - d;
			int result = (int)timeSpan.TotalSeconds;
			return result;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddStringExpiry(Dictionary<string, string> inputDic)
		{
			// The stamp is 43200 seconds (12 hours) ahead. A payload created at timestamp 1000
			// carries 44200, and IsNotExpired accepts it until the clock reaches 44201.
			int num = SecurityCore.GetUnixTimestamp() + 43200;
			inputDic.Add(Resources.StringTable.kCefgyOXDu(0), string.Concat(num));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddObjectExpiry(Dictionary<string, object> inputDic)
		{
			// The stamp is stored as a string here too; IsNotExpired reads it through ToString, so
			// both dictionary kinds are handled alike.
			int num = SecurityCore.GetUnixTimestamp() + 43200;
			inputDic.Add(Resources.StringTable.kCefgyOXDu(0), string.Concat(num));
		}

		/// <summary>
		/// The AppKey entry holds MD5(appKey), not the raw key. The signature is MD5 over that
		/// hash, the cipher key and the ciphertext, concatenated in that order.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static Dictionary<string, string> CreateSignedDictionary(string data, string appKey, string key)
		{
			string text = SecurityCore.ComputeMd5Hex(appKey);
			string value = SecurityCore.ComputeMd5Hex(text + key + data);
			Dictionary<string, string> result = new Dictionary<string, string>
			{
				{
					SecurityCore.DataName,
					data
				},
				{
					SecurityCore.VerifyName,
					value
				},
				{
					SecurityCore.AppKey,
					text
				}
			};
			return result;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string ComputeMd5Hex(string input)
		{
			MD5 md = new MD5CryptoServiceProvider();
			byte[] value = md.ComputeHash(Encoding.UTF8.GetBytes(input));
			md.Clear();
			byte[] source = value;
			string text = "";
			bool flag = SecurityCore.hexAppender == null;
			if (flag)
			{
				SecurityCore.hexAppender = new Func<string, byte, string>(SecurityCore.AppendHexByte);
			}
			// Folds the digest bytes left to right into one string, starting from the empty seed,
			// with AppendHexByte handling each byte.
			return source.Aggregate(text, SecurityCore.hexAppender);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string EncodeBase64(string input)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(input);
			return Convert.ToBase64String(bytes);
		}

		/// <summary>
		/// Convert.FromBase64String throws FormatException on invalid input; the bytes are then
		/// read as UTF-8.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string DecodeBase64(string input)
		{
			byte[] bytes = Convert.FromBase64String(input);
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Mode, padding, key and IV must match EncryptTripleDes. Only CryptographicException is
		/// caught, logged and turned into null; the Base64 decode sits outside the try, so bad
		/// Base64 throws.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string DecryptTripleDes(string cipherText, string key)
		{
			byte[] array = Convert.FromBase64String(cipherText);
			byte[] bytes = Encoding.UTF8.GetBytes(SecurityCore.Des3Iv);
			byte[] bytes2 = Encoding.UTF8.GetBytes(key);
			try
			{
				MemoryStream stream = new MemoryStream(array);
				TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider
				{
					Mode = CipherMode.CBC,
					Padding = PaddingMode.PKCS7
				};
				CryptoStream cryptoStream = new CryptoStream(stream, tripleDESCryptoServiceProvider.CreateDecryptor(bytes2, bytes), CryptoStreamMode.Read);
				// PKCS7-padded plaintext is never longer than its ciphertext, so a buffer of
				// ciphertext length is enough; length records how many bytes Read actually
				// returned.
				byte[] array2 = new byte[array.Length];
				int length = cryptoStream.Read(array2, 0, array2.Length);
				return Encoding.UTF8.GetString(array2, 0, length);
			}
			catch (CryptographicException ex)
			{
				Console.WriteLine(Resources.StringTable.kCefgyOXDu(28), ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Returns Base64 ciphertext, or null on CryptographicException, for example when the key's
		/// UTF-8 byte length is not a valid Triple-DES key size of 16 or 24 bytes.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string EncryptTripleDes(string plainText, string key)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(plainText);
			byte[] bytes2 = Encoding.UTF8.GetBytes(SecurityCore.Des3Iv);
			byte[] bytes3 = Encoding.UTF8.GetBytes(key);
			string result;
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider
				{
					Mode = CipherMode.CBC,
					Padding = PaddingMode.PKCS7
				};
				CryptoStream cryptoStream = new CryptoStream(memoryStream, tripleDESCryptoServiceProvider.CreateEncryptor(bytes3, bytes2), CryptoStreamMode.Write);
				cryptoStream.Write(bytes, 0, bytes.Length);
				// FlushFinalBlock writes the padded final block; reading memoryStream before this
				// call would lose that last block.
				cryptoStream.FlushFinalBlock();
				byte[] inArray = memoryStream.ToArray();
				cryptoStream.Close();
				memoryStream.Close();
				result = Convert.ToBase64String(inArray);
			}
			catch (CryptographicException)
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Appends one byte's formatted text, left-padded with '0' to at least two characters, so a
		/// value that formats as a single digit still takes two positions.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string AppendHexByte(string current, byte value)
		{
			return current + value.ToString(Resources.StringTable.kCefgyOXDu(102)).PadLeft(2, '0');
		}

		/// <summary>
		/// Entry names and the IV are loaded from the string table; ExpiredDate uses index 0, the
		/// same index the expiry writers use.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static SecurityCore()
		{
			SecurityCore.VerifyName = Resources.StringTable.kCefgyOXDu(108);
			SecurityCore.AppKey = Resources.StringTable.kCefgyOXDu(124);
			SecurityCore.ExpiredDate = Resources.StringTable.kCefgyOXDu(0);
			SecurityCore.DataName = Resources.StringTable.kCefgyOXDu(142);
			SecurityCore.EncryptedKeyString = "";
			SecurityCore.Des3Iv = Resources.StringTable.kCefgyOXDu(170);
		}
	}
}
