/*
 * Holds unrelated static helpers for writing text to a file, choosing UTF-8 bytes for a string and
 * light string parsing; none of them keeps state.
 */
using System;
using System.IO;
using System.Text;

namespace MileLia
{
    public class PublicModule
    {
        //存储文本信息为文件.
        public static bool CreateCmd(string parameters, string filename)
        {
            // Creates the parent folder when it is missing and writes the text as UTF-8 without a
            // byte order mark. FileMode.CreateNew makes an existing file an error, so a file is
            // never overwritten. That error, like any other exception, returns false after a
            // console message.
            try
            {
                DirectoryInfo info = new FileInfo(filename).Directory;
                if (!info.Exists)
                {
                    info.Create();
                }
                using (FileStream fs = new FileStream(filename, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(parameters);
                    fs.Write(buffer, 0, buffer.Length);
                    fs.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("FIXME: Create file error." + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Both branches give UTF-8 bytes. The converted bytes are used only when decoding them
        /// with Encoding.Default gives back the input; otherwise the string is encoded to UTF-8
        /// directly.
        /// </summary>
        public static byte[] GetUTF8Bytes(string value)
        {
            byte[] defaultBytes = Encoding.Convert(Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(value));
            string defaultString = Encoding.Default.GetString(defaultBytes);

            if (value == defaultString)
                return defaultBytes;
            else
                return Encoding.UTF8.GetBytes(value);
        }

        public static string Decode(string pstrValue)
        {
            int nLong = pstrValue.Length / 4;
            string returnStr = "";
            return returnStr;
        }

        public static string Encode(string s)
        {
            if (s.Length == 0)
                return "";
            byte[] b = Encoding.ASCII.GetBytes(s);
            StringBuilder sb = new StringBuilder();
            return sb.ToString();
        }

        /// <summary>
        /// Trims and lowercases before the test, so " Song.ITMS " returns false and any name not
        /// ending in itms returns true.
        /// </summary>
        internal static bool IsNotSuffixed(string pString)
        {
            pString = pString.Trim().ToLower();
            return !pString.EndsWith("itms");
        }

        /// <summary>
        /// Returns the trimmed text of the first string element after the first occurrence of
        /// xmlKey, or an empty string. A key found at index 0 counts as not found. Example: with
        /// the key at 5 and the element text spanning 23 to 28, Substring(23, 5) is returned
        /// trimmed.
        /// </summary>
        public static string SearchXmlByKey(string xmlText, string xmlKey)
        {
            string result = "";
            int keyPosition = xmlText.IndexOf(xmlKey);
            if (keyPosition > 0)
            {
                int beginPosition = xmlText.IndexOf("<string>", keyPosition);
                if (beginPosition > keyPosition)
                {
                    beginPosition += "<string>".Length;
                    int endPosition = xmlText.IndexOf("</string>", beginPosition);
                    if (endPosition > beginPosition)
                    {
                        result = xmlText.Substring(beginPosition, endPosition - beginPosition);
                    }
                }
            }
            return result.Trim();
        }
    }
}
