/*
 * Holds the attributes reported for one path on an iPhone file system as raw string key/value
 * pairs and turns them into typed values. The constructor stores the path and derives a display
 * name from it. Other code then feeds attributes in through AddInfo, and the Size, time, type and
 * link properties read them back on demand, falling back to defaults when a key is absent. Exist
 * and IsLinkToDir are not derived from the attributes and must be set separately by code in the
 * same assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MileLia
{
    /// <summary>
    /// iPhone文件信息
    /// </summary>
    public class iPhoneFileInfo
    {
        #region 成员

        /// <summary>
        /// Raw attributes keyed by names such as "st_size", "st_ifmt" or "LinkTarget"; every typed
        /// property below reads from here.
        /// </summary>
        private Dictionary<string, string> _valuelist;
        private string _path;
        private string _name;
        private bool _exist;
        private bool _isLinkToDir;
        #endregion
        #region 构造
        public iPhoneFileInfo(string path)
        {

            try
            {
                // Created before anything that can throw, so the properties still work with empty
                // attributes if name extraction fails.
                this._valuelist = new Dictionary<string, string>();
                this.Path = path;
                this.Name = FileSystemBase.GetFileNameFromPath(this.Path);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("异常:{0}", ex.Message));
                // If extracting the name fails, the whole path is used as the name.
                this.Name = path;
            }
        }
        #endregion
        #region 公有属性

        public string Path
        {
            get { return this._path; }
            private set { this._path = value; }
        }

        public string Name
        {
            get { return this._name; }
            private set { this._name = value; }
        }

        public long Size
        {
            get
            {
                if (this._valuelist.ContainsKey("st_size"))
                {
                    // long.Parse throws on a non-numeric value; a missing key gives 0.
                    return long.Parse(this._valuelist["st_size"]);
                }
                return 0;
            }
        }

        public DateTime ModifyTime
        {
            get
            {
                if (this._valuelist.ContainsKey("st_mtime"))
                {
                    try
                    {
                        double tTime = double.Parse(this._valuelist["st_mtime"]);
                        DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        // The value is divided by one million to get milliseconds, so it is a
                        // nanosecond count since the Unix epoch; e.g. 2,000,000,000 becomes 2000
                        // ms, two seconds after midnight 1970-01-01 UTC.
                        DateTime dt = startTime.AddMilliseconds(tTime / 1000 / 1000);
                        dt= dt.ToLocalTime();
                        return dt;
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine("解析错误:" + ex.Message);
                    }
                }

                // Ticks of zero is the "unknown" value, returned both for a missing key and for an
                // unparsable number.
                return new DateTime(0);
            }
        }

        public DateTime CreateTime
        {
            get
            {
                if (this._valuelist.ContainsKey("st_birthtime"))
                {
                    try
                    {
                        double tTime = double.Parse(this._valuelist["st_birthtime"]);
                        DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        // Dividing by 100 three times is the same one-million divisor as
                        // ModifyTime, so st_birthtime is also nanoseconds since the epoch.
                        DateTime dt = startTime.AddMilliseconds(tTime / 100 / 100 / 100);
                        dt = dt.ToLocalTime();
                        return dt;
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine("解析错误:" + ex.Message);
                    }
                }
                return new DateTime(0);
            }
        }

        public string Format
        {
            get
            {
                if (this._valuelist.ContainsKey("st_ifmt"))
                {
                    return this._valuelist["st_ifmt"];
                }
                return "";
            }
        }

        public bool IsDirectory
        {
            get
            {
                // A substring test, so any format string containing "S_IFDIR" counts as a
                // directory.
                return this._valuelist.ContainsKey("st_ifmt")
                    && this._valuelist["st_ifmt"].Contains("S_IFDIR");
            }
        }

        public bool IsLink
        {
            get
            {
                return this._valuelist.ContainsKey("st_ifmt")
                    && this._valuelist["st_ifmt"].Contains("LNK");
            }
        }
        public string LinkTarget
        {
            get
            {
                if (this._valuelist.ContainsKey("LinkTarget"))
                {
                    return this._valuelist["LinkTarget"];
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// 是否存在
        /// </summary>
        public bool Exist
        {
            get { return this._exist; }
            internal set { this._exist = value; }
        }

        /// <summary>
        /// Empty unless this is a link with a target; an absolute target is returned as is, and a
        /// relative one is resolved against the folder holding the link.
        /// </summary>
        public string LinkTargetAbsolutePath
        {
            get
            {
                if (!this.IsLink || string.IsNullOrEmpty(LinkTarget)) return string.Empty;
                if (this.LinkTarget.StartsWith("/")) return this.LinkTarget;
                return this.MergePath(this.Path, this.LinkTarget);
            }
        }
        /// <summary>
        ///  是否是指向目录的软链接
        /// </summary>
        public bool IsLinkToDir
        {
            get { return this._isLinkToDir; }
            internal set { this._isLinkToDir = value; }
        }
        #endregion
        #region 方法
        public void AddInfo(string strName, string strValue)
        {
            // Dictionary.Add throws on a duplicate or null key, so each attribute can be added
            // once only.
            this._valuelist.Add(strName, strValue);
        }

        /// <summary>
        /// Resolves path2 against the parent of path1. Example: path1 "/var/mobile/a/link", path2
        /// "../b" gives segments var, mobile, a, link; dropping "link" leaves three, ".." removes
        /// "a", then "b" is added, giving "/var/mobile/b".
        /// </summary>
        private string MergePath(string path1, string path2)
        {
            char[] u = new char[] { '/', '\\' };
            string[] ss1 = new string[0];
            string[] ss2 = new string[0];

            if (!string.IsNullOrEmpty(path1))
            {
                ss1 = path1.Split(u);
            }
            if (!string.IsNullOrEmpty(path2))
            {
                ss2 = path2.Split(u);
            }

            // Large enough because each input segment adds at most one entry.
            string[] ss = new string[ss1.Length + ss2.Length];

            int nIndex = 0;

            foreach (var s in ss1)
            {
                // Empty segments from doubled or trailing separators and "." are skipped; ".."
                // never climbs above the root.
                if (!string.IsNullOrEmpty(s) && s != ".")
                {
                    if (s == "..")
                    {
                        if (nIndex > 0)
                        {
                            nIndex--;
                        }
                    }
                    else
                    {
                        ss[nIndex] = s;
                        nIndex++;
                    }
                }
            }
            // Drops path1's last segment, the link's own name, so path2 is applied to its
            // containing folder.
            if (nIndex > 0)
            {
                nIndex--;
            }
            foreach (var s in ss2)
            {
                if (!string.IsNullOrEmpty(s) && s != ".")
                {
                    if (s == "..")
                    {
                        if (nIndex > 0)
                        {
                            nIndex--;
                        }
                    }
                    else
                    {
                        ss[nIndex] = s;
                        nIndex++;
                    }
                }
            }
            // With no segments left the result is just "/".
            String ret = "/" + String.Join("/", ss, 0, nIndex);

            return ret.Replace("//", "/");
        }
        public override string ToString()
        {
            // The name is preferred; the path is the fallback when the name is empty.
            if (!string.IsNullOrEmpty(this.Name))
                return Name;
            return Path;
        }
        #endregion
    }
}
