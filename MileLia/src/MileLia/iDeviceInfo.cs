/*
 * Models one connected iOS device as an abstract base class. Derived classes supply identity,
 * connection state, file systems and service clients through the abstract members. The base turns
 * those into display values. CultureInfo downloads a settings plist through RootFileSystem into a
 * temp file and scans its text for the language code, and CurrentLangLproj maps that code to a
 * language folder name. DeviceTypeText and Resolution are pure lookups on DeviceType.
 * GetDeviceName reads a nested key from another downloaded plist. Deletion events are exposed
 * internally and raised through the two Raise helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using ICSharpCode.SharpZipLib.Zip;
using MileLia.EventHandler;
namespace MileLia
{
    /// <summary>
    /// Implementers must provide equality and ToString. Dispose and StartAppleService have no-op or
    /// failure defaults that connection-specific subclasses can override.
    /// </summary>
    public abstract class iDeviceInfo : IEquatable<iDeviceInfo>, IDisposable
    {
        /// <summary>
        /// The path helper is created once in the base constructor and never reassigned, so
        /// CommonPath is non-null for the object's whole life.
        /// </summary>
        private iPhoneCommonPath commonPath = null;
        public iPhoneCommonPath CommonPath
        {
            get { return commonPath; }
        }

        /// <summary>
        /// Runs before any derived constructor body, so iPhoneCommonPath is handed this instance
        /// before subclass fields are initialised.
        /// </summary>
        public iDeviceInfo()
        {
            LastErrorStr = string.Empty;
            commonPath = new iPhoneCommonPath(this);
        }
        //语言的字符代码
        public string CultureInfo
        {
            // Every failure path returns the default "en_US": not connected, download failed,
            // conversion failed, key or value missing, or an exception.
            get
            {
                string cultureinfo = "en_US";
                try
                {
                    string customInfoPlistPath = CommonPath.CheckPathByVersion(CommonPath.CustomInfoPListPath);
                    // A fresh GUID in "N" form (32 hex digits, no dashes) gives each call its own
                    // temp file, so overlapping reads do not clash.
                    string tempCustomInfoPlistFile = Path.Combine(DeviceManager.MireLixTempPath, "CustomInfoPreference_" + Guid.NewGuid().ToString("N"));
                    // The && short-circuits, so nothing is downloaded when the device reports it
                    // is disconnected.
                    if (IsConnected && this.RootFileSystem.DownFromPhone(customInfoPlistPath, tempCustomInfoPlistFile))
                    {
                        // The file is only read as text when this call returns true. The text
                        // search below expects the XML tags it looks for.
                        if (iPhoneFramewave.BinaryPlistChanage(tempCustomInfoPlistFile))
                        {
                            string plistContent = string.Empty;
                            using (StreamReader reader = new StreamReader(tempCustomInfoPlistFile))
                            {
                                plistContent = reader.ReadToEnd();
                                // This is a plain text search, not an XML parse: it takes the
                                // first string element after the ValueMap key. For example,
                                // "<key>ValueMap</key><string> zh_CN </string>" yields "zh_CN"
                                // after Trim.
                                int valueStart = plistContent.IndexOf("<key>ValueMap</key>");
                                // IndexOf returns -1 when the key is absent, which leaves the
                                // default in place.
                                if (valueStart > 0)
                                {
                                    valueStart = plistContent.IndexOf("<string>", valueStart);
                                    if (valueStart > 0)
                                    {
                                        // Moves past the opening tag so the substring starts at
                                        // the value's first character.
                                        valueStart += "<string>".Length;
                                        int valueEnd = plistContent.IndexOf("</string>", valueStart);
                                        // An empty element such as "<string></string>" makes
                                        // valueEnd equal valueStart, so the default is kept.
                                        if (valueEnd > valueStart)
                                        {
                                            cultureinfo = plistContent.Substring(valueStart, valueEnd - valueStart).Trim();
                                        }
                                    }
                                }
                            }
                        }
                        // The temp file is deleted after the reader has been disposed, whether
                        // or not the conversion worked.
                        File.Delete(tempCustomInfoPlistFile);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged to the console, and the caller still gets whichever
                    // value was set before the failure.
                    Console.WriteLine("CultureInfo:" + ex.Message);
                }
                return cultureinfo;
            }
        }

        /// <summary>
        /// 获取当前设备的语言 lproj 文件夹名称
        /// </summary>
        /// <returns>获得当前机器的系统语言，如：简体中文为“zh-hans”</returns>
        public string CurrentLangLproj
        {
            get
            {
                // Lowercasing lets device codes such as "zh_CN" or "ZH_cn" match the lowercase
                // keys below.
                string langInfo = CultureInfo.ToLower();//zh_cn
                // Any code not listed falls back to "English", while "en_us" itself maps to "en".
                string lang = "English";
                // The comparisons are exact, so a code with a different separator, such as
                // "zh-cn", falls through to the default. Both "zh_tw" and "zh_hk" resolve to
                // "zh-Hant".
                if (langInfo == "zh_cn")
                    lang = "zh-Hans";//简体
                else  if (langInfo == "af_za")
                    lang = "af";//阿非利加语
                else  if (langInfo == "ar_sa")
                    lang = "ar";//阿拉伯语
                else if (langInfo == "ca_es")
                    lang = "ca";//加泰隆语
                else if (langInfo == "cs_cz")
                    lang = "cs";//捷克文
                else  if (langInfo == "cy_gb")
                    lang = "cy";//威尔士文
                else  if (langInfo == "da_dk")
                    lang = "da";//丹麦语
                else  if (langInfo == "de_de")
                    lang = "de";//德语
                else  if (langInfo == "el_gr")
                    lang = "el";//希腊语
                else  if (langInfo == "en_us")
                    lang = "en";//英语
                else  if (langInfo == "es_es")
                    lang = "es";//西班牙（伊比利亚半岛）
                else  if (langInfo == "fi_fi")
                    lang = "fi";//芬兰语
                else  if (langInfo == "fr_fr")
                    lang = "fr";//法文
                else  if (langInfo == "he_il")
                    lang = "he";//希伯来语
                else  if (langInfo == "hi_in")
                    lang = "hi";//印地语
                else  if (langInfo == "hu_hu")
                    lang = "hu";//匈牙利文
                else  if (langInfo == "id_id")
                    lang = "id";//印度尼西亚语
                else  if (langInfo == "it_it")
                    lang = "it";//意大利文
                else  if (langInfo == "ja_jp")
                    lang = "ja";//日文
                else  if (langInfo == "ko_kr")
                    lang = "ko";//韩文
                else  if (langInfo == "ms_my")
                    lang = "ms";//马来文
                else  if (langInfo == "nb_no")
                    lang = "nb";//挪威的波克摩尔语
                else  if (langInfo == "nl_nl")
                    lang = "nl";//荷兰
                else  if (langInfo == "pl_pl")
                    lang = "pl";//波兰
                else  if (langInfo == "pt_br")
                    lang = "pt-BR";//巴西葡萄牙文
                else  if (langInfo == "pt_pt")
                    lang = "pt-PT";//葡萄牙文
                else  if (langInfo == "ro_ro")
                    lang = "ro";//罗马尼亚文
                else  if (langInfo == "ru_ru")
                    lang = "ru";//俄文
                else  if (langInfo == "sk_sk")
                    lang = "sk";//斯洛伐克文
                else  if (langInfo == "sv_se")
                    lang = "sv";//瑞典
                else  if (langInfo == "th_th")
                    lang = "th";//泰文
                else  if (langInfo == "tr_tr")
                    lang = "tr";//土耳其
                else  if (langInfo == "uk_ua")
                    lang = "uk";//乌克兰文
                else  if (langInfo == "vi_vn")
                    lang = "vi";//越南文
                else if (langInfo == "zh_tw")
                    lang = "zh-Hant";//繁体
                else if (langInfo == "zh_hk")
                    lang = "zh-Hant";//繁体

                return lang;
            }
        }
        /// <summary>
        /// 设备类型文件名
        /// 例如：3Gs 的设备类型是iPhone2,1, 用iPhone2,1来显示设备很难看出设备类型，使用此文件转换成形如：iPhone3Gs
        /// </summary>
        public string DeviceTypeText
        {
            get
            {
                // Uses the same static resolver that code without an instance can call, so the
                // text depends on both the model code and the connect mode.
                return ResolveDeviceTypeText(this.DeviceType, this.ConnectMode);
            }
        }
        public string DeviceModelName
        {
            // Same value as DeviceTypeText under a second name.
            get { return DeviceTypeText; }
        }
        //设备分辨率
        public Size Resolution
        {
            get
            {
                // This default covers every type not matched below, including later models. For
                // example, "iPhone7,2" gets 320x480.
                Size resolution = new Size(320, 480);
                // These are case-insensitive prefix tests on the model code. "iPhone4,1" gets
                // 640x960 and "iPad4,4" gets 1536x2048, because only the part before the comma's
                // family digit is compared.
                if (this.DeviceType.StartsWith("iPhone3", StringComparison.OrdinalIgnoreCase) ||
                    this.DeviceType.StartsWith("iPhone4", StringComparison.OrdinalIgnoreCase) ||
                    this.DeviceType.StartsWith("iPod4", StringComparison.OrdinalIgnoreCase))
                {
                    resolution = new Size(640, 960);
                }
                else if (this.DeviceType.StartsWith("iPad2", StringComparison.OrdinalIgnoreCase))
                {
                    resolution = new Size(768, 1024);
                }
                else if (this.DeviceType.StartsWith("iPad3", StringComparison.OrdinalIgnoreCase) ||
                   this.DeviceType.StartsWith("iPad4", StringComparison.OrdinalIgnoreCase))
                {
                    // The two prefix tests together make every iPad3 and iPad4 model code resolve
                    // to 1536x2048.
                    resolution = new Size(1536, 2048);
                }
			    else if( this.DeviceType.StartsWith("iPhone5", StringComparison.OrdinalIgnoreCase) ||
				    this.DeviceType.StartsWith("iPhone6", StringComparison.OrdinalIgnoreCase) ||
				    this.DeviceType.StartsWith("iPod5", StringComparison.OrdinalIgnoreCase) )
			    {
				    resolution = new Size(640, 1136);
			    }
                return resolution;
            }
        }

        /// <summary>
        /// The constructor sets this to empty, so readers can compare against string.Empty instead
        /// of checking for null.
        /// </summary>
        public string LastErrorStr; //最后的错误提示。UI显示用

        internal event EventHandler<iPhoneDirectoryOrFileDeletingEventArgs> DirectoryOrFileDeleting;
        internal event EventHandler<iPhoneDirectoryOrFileDeletedEventArgs> DirectoryOrFileDeleted;

        /// <summary>
        /// With no subscribers the event is null and the call does nothing.
        /// </summary>
        internal void RaiseDirectoryOrFileDeleting(iPhoneDirectoryOrFileDeletingEventArgs e)
        {
            if (DirectoryOrFileDeleting != null)
                DirectoryOrFileDeleting(this, e);
        }

        /// <summary>
        /// Like the deleting helper, this does nothing when no handler is attached.
        /// </summary>
        internal void RaiseDirectoryOrFileDeleted(iPhoneDirectoryOrFileDeletedEventArgs e)
        {
            if (DirectoryOrFileDeleted != null)
                DirectoryOrFileDeleted(this, e);
        }


        #region 抽象函数或属性
        public abstract string IdentifyerForStatistical { get; }      //标识设备的唯一性，用于统计
        public abstract ConnectMode ConnectMode { get; }              //设备连接模式。iOS的设备连接模式：Normal、Recovery、DFU
        public abstract bool IsConnected { get; }                     //判断设备是否连接，可用于检测设备突然断开连接导致的错误
        public abstract bool IsJailbreaked { get; }                   //设备是否越狱      
        public abstract bool IsActivated { get; }                     //设备是否已经激活（未激活的设备，无法操作）
        public abstract string UUID { get; }                          //获得设备的UUID
        public abstract string DeviceType { get; }                    //获得设备类型（iPad2,1; iPhone3,1; iPod3,1）
        public abstract string DeviceName { get; }                    //获得设备名字
        public abstract string SerialNumber { get; }                  //获得设备的序列号
        public abstract int VersionNumber { get; }                    //获得设备版本的数字表示（2.2: 0x2200 / 3.0:0x3000 / 3.1.2:0x3102 / 4.2.1:0x4210 / 4.3:0x4300 / 5.0:0x5000 / 6.0:0x6000 / 6.1:0x6100）
        public abstract string Version { get; }                       //设备的iOS版本。4.0以下版本为形如“2.1.1.1476”的格式，4.0及以上版本为形如“5.4”的格式
        public abstract bool IsSimInsterted { get; }                  //判断是否插入SIM卡
        public abstract bool ProhibitAppInstall { get; }              //判断是否禁止安装非AppStore的应用。此设置通过“通用↙访问限制”进行设置。
        public abstract InstallationProxyCore InstallationProxyCore { get; }   //安装开通服务客户端
        public abstract SpringBoardCore SpringBoardClient { get; }             //系统快捷的操作服务客户端
        public abstract IDeviceFileSystem MediaFileSystem { get; }    //手机的私人媒体文件系统
        public abstract IDeviceFileSystem RootFileSystem { get; }     //手机的完整文件系统

        public abstract AppVendFolderManager VendFolderManager { get; }         //手机的App Vend文件夹管理。每个用户只能访问自己APP的Documents、Library、temp文件夹

        public abstract bool ConnectToPhone();                        //连接设备
        public abstract void DisconnectFromPhone();                   //断开设备连接
        /// <summary>
        /// Subclasses decide what makes two devices equal. This satisfies
        /// IEquatable&lt;iDeviceInfo&gt;.
        /// </summary>
        public abstract bool Equals(iDeviceInfo obj);
        /// <summary>
        /// Declaring it abstract forces each subclass to supply its own text instead of inheriting
        /// object.ToString.
        /// </summary>
        public abstract override string ToString();

        /// <summary>
        /// Defaults to unprotected. Subclasses that can detect a passcode override this.
        /// </summary>
        public virtual bool IsPasswordProtected
        {
            get { return false; }
        }
        #endregion

        /// <summary>
        /// 该函数用于开启iOS设备上的某些服务端口。该函数的效率要比使用现有的iOS服务客户端要高的多。<BR />
        /// 因为该函数直接使用lockdown开启service服务端口，并且没有外着向设备发送命令的开销。<BR />
        /// </summary>
        /// <param name="service">服务名。通过该函数来开启设备上的某个特定服务</param>
        /// <param name="ServiceSocket">若成功，则该参数用于在创建的服务Socket套接字。此参数可以用于连接到设备的该服务上，并发送命令。</param>
        /// <returns>-1:表示失败 其他值都表示成功</returns>
        public virtual int StartAppleService(string service, ref IntPtr ServiceSocket)
        {
            // The base always reports failure with -1 and never touches ServiceSocket. Only an
            // override can open a service.
            return -1;
        }
        /// <summary>
        /// The region part of a model code such as "MG4F2CH/A" ("CH/A"); empty when it has none.
        /// </summary>
        internal static string RegionInfoGet(string model)
        {
            // Takes everything from two characters before the last slash to the end. For
            // "MG4F2CH/A" the slash is at index 7, so the substring starts at 5 and gives "CH/A".
            int slash = string.IsNullOrEmpty(model) ? -1 : model.LastIndexOf('/');
            // Null, empty, no slash (-1), or a slash at index 0 or 1 all give an empty string. For
            // example, "A/B" has its slash at 1 and gives empty.
            return slash < 2 ? string.Empty : model.Substring(slash - 2);
        }

        /// <summary>
        /// 格式化设备类型为方便阅读的格式
        /// </summary>
        /// <param name="DeviceType">设备的类型</param>
        /// <param name="ConnectMode">设备的连接模式</param>
        /// <returns>经过格式化后的设备类型，便于阅读</returns>
        internal static string ResolveDeviceTypeText(string DeviceType, ConnectMode ConnectMode)
        {
            // Matching is exact and case-sensitive against full model codes. Several codes share
            // one label; for example, "iPhone6,1" through "iPhone6,4" all give "iPhone 5S".
            if (DeviceType == "iPhone1,1")
                return "iPhone";
            else if (DeviceType == "iPhone1,2")
                return "iPhone 3G";
            else if (DeviceType == "iPhone2,1")
                return "iPhone 3Gs";
            else if (DeviceType == "iPhone3,1")
                return "iPhone 4";
            else if (DeviceType == "iPhone3,2")
                return "iPhone 4(1)";
            else if (DeviceType == "iPhone3,3")
                return "iPhone 4(Verizon)";
            else if (DeviceType == "iPhone4,1")
                return "iPhone 4s";
            else if (DeviceType == "iPhone5,1")
                return "iPhone 5";
            else if (DeviceType == "iPhone5,2")
                return "iPhone 5";
            else if (DeviceType == "iPhone5,3")
                return "iPhone 5c";
            else if (DeviceType == "iPhone5,4")
                return "iPhone 5c";
            else if (DeviceType == "iPhone6,1")
                return "iPhone 5S";
            else if (DeviceType == "iPhone6,2")
                return "iPhone 5S";
            else if (DeviceType == "iPhone6,3")
                return "iPhone 5S";
            else if (DeviceType == "iPhone6,4")
                return "iPhone 5S";
            else if (DeviceType == "iPhone7,1")
                return "iPhone 6 Plus";
            else if (DeviceType == "iPhone7,2")
                return "iPhone 6";
            else if (DeviceType == "iPod1,1")
                return "iPod touch";
            else if (DeviceType == "iPod2,1")
                return "iPod touch 2";
            else if (DeviceType == "iPod3,1")
                return "iPod touch 3";
            else if (DeviceType == "iPod4,1")
                return "iPod touch 4";
            else if (DeviceType == "iPod5,1")
                return "iPod touch 5";
            else if (DeviceType == "iPad1,1")
                return "iPad (WiFi)";
            else if (DeviceType == "iPad1,2")
                return "iPad (3G)";
            else if (DeviceType == "iPad2,1")
                return "iPad 2 (WiFi GSM)";
            else if (DeviceType == "iPad2,2")
                return "iPad 2 (GSM)";
            else if (DeviceType == "iPad2,3")
                return "iPad 2 (CDMA)";
            else if (DeviceType == "iPad2,4")
                return "iPad 2 (WiFi CDMA)";
            else if (DeviceType == "iPad3,1")
                return "iPad 3 (WiFi)";
            else if (DeviceType == "iPad3,2")
                return "iPad 3 (WiFi CDMA-EV-DO)";
            else if (DeviceType == "iPad3,3")
                return "iPad 3 (WiFi GSM-UMTS)";
            else if (DeviceType == "iPad3,4")
                return "iPad 4 (WiFi)";
            else if (DeviceType == "iPad3,5")
                return "iPad 4 (GSM)";
            else if (DeviceType == "iPad3,6")
                return "iPad 4 (CMDA)";
            else if (DeviceType == "iPad4,1")
                return "iPad Air (WiFi)";
            else if (DeviceType == "iPad4,2")
                return "iPad Air (GSM)";
            else if (DeviceType == "iPad4,3")
                return "iPad Air (CMDA)";
            else if (DeviceType == "iPad4,4")
                return "iPad Mini (WiFi)";
            else if (DeviceType == "iPad4,5")
                return "iPad Mini (GSM)";
            else if (DeviceType == "iPad4,6")
                return "iPad Mini (CMDA)";
            else
            {
                // Only unmatched codes reach this test, so a known model in recovery mode still
                // gets its model label. An unknown one gets a fixed Chinese recovery-mode label.
                if (ConnectMode == MileLia.ConnectMode.Recovery)
                    return "恢复模式";
            }
            // Unknown codes in any other mode are returned unchanged, including null.
            return DeviceType;
        }

        /// <summary>
        /// 获得iPhone或者iPod touch 或者iPad的设备名字
        /// </summary>
        /// <returns></returns>
        protected string GetDeviceName()
        {
            // This value is returned whenever the download, the plist parse or the key lookup
            // fails.
            string deviceName = "Galaxy S6";
            try
            {
                // The temp file name comes from UUID, so repeated calls for the same device reuse
                // one path.
                string tempSystemInfoFile = Path.Combine(DeviceManager.MireLixTempPath, "SystemSetting_" + UUID);
                Dictionary<Object, Object> preferencesetting = null;

                List<string> failedFiles = new List<string>();
                // The overload with a failedFiles list collects per-file failures. Only the
                // boolean result decides whether parsing happens.
                if (RootFileSystem.DownFromPhone(CommonPath.SystemSettingPListPath, tempSystemInfoFile, null, null, ref failedFiles))
                {
                    // The as-cast yields null if the plist root is not a dictionary, which skips
                    // every lookup below.
                    preferencesetting = iPhoneFramewave.ManagedObjectFromPlistFile(tempSystemInfoFile) as Dictionary<Object, Object>;
                }
                if (preferencesetting != null)
                {
                    // The name is read from the nested path System → System → DeviceName. Each
                    // level is checked for presence and type before descending.
                    if (preferencesetting.ContainsKey("System"))
                    {
                        Dictionary<Object, Object> settingPreferences = preferencesetting["System"] as Dictionary<Object, Object>;
                        if (settingPreferences != null)
                        {
                            if (settingPreferences.ContainsKey("System"))
                            {
                                Dictionary<Object, Object> settingDetailPreferences = settingPreferences["System"] as Dictionary<Object, Object>;
                                if (settingDetailPreferences != null)
                                {
                                    if (settingDetailPreferences.ContainsKey("DeviceName"))
                                    {
                                        // If the stored value is not a string, the as-cast makes
                                        // the method return null rather than the default.
                                        deviceName = settingDetailPreferences["DeviceName"] as string;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so callers always get a value, never an
                // exception.
                Console.WriteLine("GetDeviceName: Error" + ex.Message);
            }
            return deviceName;
        }
        /// <summary>
        /// The base holds nothing to release. Subclasses override this to close their own
        /// resources.
        /// </summary>
        public virtual void Dispose()
        { }

        //以某些结尾的文件跳过文件检查
        protected bool SkipFilesCheck(string file)
        {
            // Trimming and lowercasing make " Foo.PLUGIN " count as a match, so the check ignores
            // case and surrounding whitespace.
            file = file.Trim().ToLower();
            return file.EndsWith(".plugin") ? true : false;
        }

    }
}
