/*
 * Maps kinds of iPhone data, such as address book, call history, notes, media, ringtones,
 * wallpapers and preferences, to path strings. Some strings are chosen from the VersionNumber and
 * DeviceType of the iDeviceInfo given to the constructor. Most getters pass a relative literal
 * through CheckPathByVersion, which swaps "mobile" and "evasion" segments according to
 * VersionNumber and IsJailbreaked; the rest return fixed literals untouched. The only shared state
 * is the IphoneInfo reference set once in the constructor, so getters can be read in any order.
 * CheckPathByVersion and isIOS_8 tolerate a null device, but several getters read VersionNumber
 * directly and need a non-null one.
 */
using System;
using System.Runtime;
using System.Management;
using System.ServiceProcess;
using MileLia;

namespace MileLia
{
    public class iPhoneCommonPath
    {
        /// <summary>
        /// Device description read by every version-dependent getter; assigned only in the
        /// constructor and may be null there, which CheckPathByVersion, isIOS_8, CallHistory_DB and
        /// CallHistory_Folder check for.
        /// </summary>
        private iDeviceInfo IphoneInfo;

        /// <summary>
        /// True when DeviceType begins with the prefix "iPhone7" or "iPad5", e.g. "iPad5,3"
        /// matches; a null IphoneInfo gives false, so callers need no guard of their own.
        /// </summary>
        bool isIOS_8()
        {
            if (IphoneInfo == null) return false;
            return IphoneInfo.DeviceType.StartsWith("iPhone7") || IphoneInfo.DeviceType.StartsWith("iPad5");
        }
        /// <summary>
        /// 通话录音存放地址
        /// </summary>
        public string AirlockMedia
        {
            get
            {
                // None of the literals this class passes to CheckPathByVersion contain "mobile/"
                // or "evasion", so results like this come back unchanged, here
                // "ApplicationSupport/Airlock/Media".
                return CheckPathByVersion(@"ApplicationSupport/Airlock/Media");
            }
        }

        /// <summary>
        /// Airlock中铃声设置
        /// </summary>
        public string AirlockMediaArtwork
        {
            get
            {
                return CheckPathByVersion(@"ApplicationSupport/Airlock/Media/Artwork");
            }
        }
        /// <summary>
        /// 通话录音中图片文件
        /// </summary>
        public string AirlockPhoto
        {
            get
            {
                return CheckPathByVersion(@"ApplicationSupport/Airlock/Media/MediaMetaData.plist");
            }
        }

        /// <summary>
        /// 指AirBlock中铃声设置
        /// </summary>
        public string AirlockRingtone
        {
            get
            {
                return CheckPathByVersion(@"ApplicationSupport/Airlock/Media/Ringtone");
            }
        }

        /// <summary>
        /// 联系人数据库
        /// </summary>
        public string AddressBook_DB
        {
            get
            {
                return CheckPathByVersion(@"AddressBook/AddressBook.sqlitedb");
            }
        }

        /// <summary>
        /// 联系人图像数据库
        /// </summary>
        public string AddressImages_DB
        {
            get
            {
                return CheckPathByVersion(@"AddressBook/AddressBookImages.sqlitedb");
            }
        }

        /// <summary>
        /// 通讯录文件夹
        /// </summary>
        public string AddressBook_Folder
        {
            get
            {
                return CheckPathByVersion(@"AddressBook");
            }
        }

        /// <summary>
        /// 通话记录.
        /// </summary>
        public string CallHistory_DB
        {
            get
            {
                // The null check runs first, so with no device the older layout is returned:
                // VersionNumber 400 gives "CallHistoryDB/CallHistory.storedata", while 399 or a
                // null device gives "CallHistory.storedata" at the root.
                if (IphoneInfo != null && IphoneInfo.VersionNumber >= 400)
                {
                    return CheckPathByVersion(@"CallHistoryDB/CallHistory.storedata");
                }
                else
                {
                    return CheckPathByVersion(@"CallHistory.storedata");
                }
            }
        }

        /// <summary>
        /// 通话记录存放的文件夹.
        /// 存放的是CallHistory.storedata文件.
        /// </summary>
        public string CallHistory_Folder
        {
            get
            {
                if (IphoneInfo != null && IphoneInfo.VersionNumber >= 400)
                {
                    return CheckPathByVersion(@"CallHistoryDB");
                }
                else
                {
                    // An empty literal means the root itself, the same value as Media_Root_Folder;
                    // CheckPathByVersion returns "" as is because there is nothing to replace.
                    return CheckPathByVersion(@"");
                }
            }
        }

        //存放日历数据的.
        public string Calendar_DB
        {
            get
            {
                return CheckPathByVersion(@"Calendar/Calendar.sqlitedb");
            }
        }

        //日历文件夹
        public string Calendar_Folder
        {
            get
            {
                return CheckPathByVersion(@"Calendar");
            }
        }

        //便签数据库、默认文本数据库(沙箱中的路径)
        public string Notes_DB
        {
            get
            {
                // VersionNumber is read without a null check, so this getter requires a non-null
                // device; 400 and above gives notes.sqlite, anything lower gives notes.db.
                if (IphoneInfo.VersionNumber >= 400)
                {
                    return CheckPathByVersion(@"Notes/notes.sqlite");
                }
                else
                {
                    return CheckPathByVersion(@"Notes/notes.db");
                }
            }
        }

        //便签文件夹
        public string Notes_Folder
        {
            get
            {
                return CheckPathByVersion(@"Notes");
            }

        }

        //存放邮件的文件夹（安全路径）
        public string Mail_Folder
        {
            get
            {
                return CheckPathByVersion(@"Mail");
            }
        }

        //ＵＩ提示音的文件夹
        public string UISounds_Folder
        {
            get
            {
                // Returned as a literal without CheckPathByVersion, so no version or jailbreak
                // adjustment applies; NewUISounds_Folder holds the other location for the same
                // sounds.
                return @"AudioFiles/UISounds";
            }
        }

        //有些时候存储在这里
        public string NewUISounds_Folder
        {
            get
            {
                return @"System/Library/Audio/UISounds";
            }
        }

        //Camera文件夹
        public string Camera_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/DCIM");
            }

        }

        //存放大多数图片
        public string Camera_100APPLE_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/DCIM/100APPLE");
            }

        }

        public string Camera_999APPLE_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/DCIM/999APPLE");
            }
        }
        //存放视频文件
        public string Camera_MISC_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/DCIM/MISC");
            }

        }

        /// <summary>
        /// 存储数据的物理盘中心目录
        /// </summary>
        public string Media_Root_Folder
        {
            get
            {
                // Empty relative path, i.e. the base that every other relative path in this class
                // is appended to.
                return CheckPathByVersion(@"");
            }
        }

        /// <summary>
        /// Photos Library 存放路径(在手机里面就相当于是相册)
        /// </summary>
        public string PhotosLibrary_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/Photos");
            }
        }

        //IBOOK的文件
        public string iBook_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/iTunes_Control/Books");
            }
        }
        //iTunes的参数配置在这里
        public string iTunes_Control_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/iTunes_Control");
            }
        }



        //存放音乐数据库
        public string iTunes_DB
        {
            get
            {
                return CheckPathByVersion(@"Media/iTunes_Control/iTunes/MediaLibrary.sqlitedb");
            }
        }

        //存放同步时的版本控制，用于记录同步时的传输历史
        public string iTunes_CDB
        {
            get
            {
                // Fixed literal, not passed through CheckPathByVersion, unlike iTunes_DB beside
                // it.
                return @"Media/iTunes_Control/iTunes/iTunesCDB";
            }
        }

        //存放短信文件夹
        public string SMS_DB
        {
            get
            {
                return CheckPathByVersion(@"SMS/sms.db");
            }
        }

        public string SMS_Folder
        {
            get
            {
                return CheckPathByVersion(@"SMS");
            }
        }

        /// <summary>
        /// 声音库，指设置菜单中声音里面的
        /// </summary>
        public string Ringtones_Plist
        {
            get
            {
                return CheckPathByVersion(@"Media/iTunes_Control/Ringtones/Ringtones.plist");
            }
        }

        /// <summary>
        /// 打电话配铃声使用,Airlock里面不使用
        /// </summary>
        public string Ringtones_Folder
        {
            get
            {
                return CheckPathByVersion(@"Media/iTunes_Control/Ringtones");

            }
        }

        //自定义铃声库
        public string Ringtones_Library_Folder
        {
            get
            {
                // Same string as Ringtones_Folder, but this one bypasses CheckPathByVersion; for
                // this literal both yield identical text.
                return @"Media/iTunes_Control/Ringtones";
            }
        }

        //放铃声设置文件
        public string Ring_Plist
        {
            get
            {
                return CheckPathByVersion(@"SystemConfiguration/ringtones.plist");
            }
        }



        //Safari文件库存放在这里
        public string Safari_Folder
        {
            get
            {
                return CheckPathByVersion(@"Library/Safari");
            }
        }

        /// <summary>
        /// The preferences file that holds the device's language, on the root file system.
        /// </summary>
        public string CustomInfoPListPath
        {
            // An absolute path, unlike the relative ones elsewhere, and never adjusted for version
            // or jailbreak state.
            get { return "/private/var/mobile/Library/Preferences/.GlobalPreferences.plist"; }
        }

        /// <summary>
        /// The system configuration file that holds the device's name under System/System.
        /// </summary>
        public string SystemSettingPListPath
        {
            get { return "/private/var/preferences/SystemConfiguration/preferences.plist"; }
        }

        //Spoof文件夹,允许通过Safari访问文件系统
        public string SafariDataFilePath
        {
            get
            {
                // Requires a non-null device. Below 320 the file is urlusedlist.txt, while 320 and
                // up gives BrowserState.db.
                if (IphoneInfo.VersionNumber < 320)
                {
                    return CheckPathByVersion(@"Library/Safari/urlusedlist.txt");
                }
                else
                {
                    return CheckPathByVersion(@"Library/Safari/BrowserState.db");
                }

            }
        }

        //存放时钟铃声的plist文件.
        public string Clock_Plist
        {
            get
            {
                // Strict comparison: VersionNumber 320 still gets
                // "SystemConfiguration/ringtones.plist", the same as Ring_Plist, while 321 gets
                // the mobiletimer plist, the same as WorldClock_Plist.
                if (IphoneInfo.VersionNumber > 320)
                {
                    return CheckPathByVersion(@"Library/Preferences/com.apple.mobiletimer.plist");
                }
                else
                {
                    return CheckPathByVersion(@"SystemConfiguration/ringtones.plist");
                }

            }
        }

        //壁纸的存放路径
        public string Wallpaper_Folder
        {
            get
            {
                // The version test runs before isIOS_8, so the DeviceType prefixes matter only at
                // 400 and above. For example, 500 with "iPhone7,1" returns the file
                // "Library/SpringBoard/HomeBackground.jpg", and 500 with another type returns the
                // folder. None of the branches pass through CheckPathByVersion.
                if (IphoneInfo.VersionNumber < 400)
                {
                    return @"Library/CoreADI/";
                }
                else if (isIOS_8())
                {
                    return @"Library/SpringBoard/HomeBackground.jpg";
                }
                else
                {
                    return @"Library/SpringBoard";
                }
            }
        }

        //指锁屏时所带的壁纸存放的文件夹
        public string LockBackground_Folder
        {
            get
            {
                if (IphoneInfo.VersionNumber < 400)
                {
                    // Below 400 this is a folder; from 400 on it names a single PNG file, so
                    // callers get a directory or a file depending on the version.
                    return CheckPathByVersion(@"Library/CoreADI");
                }
                else
                {
                    return CheckPathByVersion(@"Library/SpringBoard/LockBackground.png");
                }
            }
        }

        //存储指锁屏壁纸的具体路径
        public string LockBackground_Path
        {
            get
            {
                // Three bands: below 400 gives "Library/CoreADI/image.png", 400 to 420 gives
                // LockBackground.png, and 421 and above gives LockBackground.cpbitmap. For
                // example, 420 gives the PNG and 421 the cpbitmap. Requires a non-null device.
                if (IphoneInfo.VersionNumber < 400)
                {
                    return CheckPathByVersion(@"Library/CoreADI/image.png");
                }
                else if (IphoneInfo.VersionNumber < 421)
                {
                    return CheckPathByVersion(@"Library/SpringBoard/LockBackground.png");
                }
                else
                {
                    return CheckPathByVersion(@"Library/SpringBoard/LockBackground.cpbitmap");
                }
            }
        }

        //主屏幕壁纸的具体路径
        public string HomeBackground_Path
        {
            get
            {
                // Same bands as LockBackground_Path, and below 400 it returns the very same
                // "Library/CoreADI/image.png" for both home and lock backgrounds.
                if (IphoneInfo.VersionNumber < 400)
                {
                    return CheckPathByVersion(@"Library/CoreADI/image.png");
                }
                else if (IphoneInfo.VersionNumber < 421)
                {
                    return CheckPathByVersion(@"Library/SpringBoard/HomeBackground.png");
                }
                else
                {
                    return CheckPathByVersion(@"Library/SpringBoard/HomeBackground.cpbitmap");
                }
            }
        }

        //ABPhoneFormat.plist文件，
        public string ABPhoneFormats_Plist
        {
            get
            {
                return @"Preferences/com.apple.AddressBook.ABPhoneFormats.plist";
            }
        }

        //touch快捷方式(暂是匹配的)
        public string Appsupport_File
        {
            get
            {
                // Contains "mobile/", but as it bypasses CheckPathByVersion it is never rewritten
                // to "evasion/".
                return @"mobile/Library/ConfigurationProfiles/PublicInfo/ApplicationCustomIcons.plist";
            }
        }

        //IOS系统中iPhone/iPad 的图标路径
        public string IconDisplayOrder_Plist
        {
            get
            {
                return @"Library/Preferences/com.apple.mobileAppLibrary.plist";
            }
        }

        //通话历史（AppleLibrary数据库）
        public string Calldata_DB
        {
            get
            {
                return @"WirelessDomain/Databases/DataUsage.sqlite";
            }
        }

        //主屏幕图标的排位
        public string Springboard_Plist
        {
            get
            {
                // The first branch is taken when VersionNumber is below 400 and the DeviceType has
                // neither prefix checked by isIOS_8. Since the literal holds no "mobile/" or
                // "evasion", both branches currently return the same text.
                if (IphoneInfo.VersionNumber < 400 && !isIOS_8())
                {
                    return @"Library/Preferences/com.apple.springboard.plist";
                }
                else
                {
                    return CheckPathByVersion(@"Library/Preferences/com.apple.springboard.plist");
                }
            }
        }

        //自带股票的数据存储文件.
        public string Stocks_Plist
        {
            get
            {
                return CheckPathByVersion(@"Library/Preferences/com.apple.stocks.plist");
            }
        }

        //Map的路径文件
        public string Maps_Plist
        {
            get
            {
                return CheckPathByVersion(@"Library/Preferences/com.apple.Maps.plist");
            }
        }

        /// <summary>
        /// 存储地图的SQLite
        /// </summary>
        public string Maps_DB
        {
            get
            {
                return CheckPathByVersion(@"Library/Maps/History.mapsdata");
            }
        }

        //语音信箱的数据库文件
        public string Voicemail_DB
        {
            get
            {
                return CheckPathByVersion(@"Library/Voicemail/voicemail.db");
            }
        }

        //天气设置信息
        public string Weather_DB
        {
            get
            {
                return CheckPathByVersion(@"Library/Caches/com.apple.weather/Persistent Cache.db");
            }
        }

        //WebDAV上传文件时放置的缓存文件		
        public string WebClips_Folder
        {
            get
            {
                return CheckPathByVersion(@"WebClips");
            }
        }



        //自定义下载的时钟文件
        public string WorldClock_Plist
        {
            get
            {
                return CheckPathByVersion(@"Library/Preferences/com.apple.mobiletimer.plist");
            }
        }

        //缓存在Cache里的Youtube视频
        public string YoutubeCache_Folder
        {
            get
            {
                return CheckPathByVersion(@"Library/AscendedHTTP/Videos");
            }
        }

        //存放wifi密码
        public string Wifi_Plist
        {
            get
            {
                // Returned as a literal starting with lowercase "preferences/", with no version or
                // jailbreak adjustment.
                return @"preferences/com.apple.wifi.plist";
            }
        }

        public string NetworkPreferences_Plist
        {
            get
            {
                return CheckPathByVersion(@"Library/Preferences/com.apple.network.plist");
            }
        }

        /// <summary>
        /// NetworkIdentification.plist
        /// </summary>
        public string NetworkIdentification_Plist
        {
            get
            {
                return @"Library/Preferences/com.apple.networkidentification.plist";
            }
        }

        public string SystemPreferences_Plist
        {
            get
            {
                return @"Library/Preferences/SystemConfiguration/preferences.plist";
            }
        }

        //语音备忘录
        public string VoiceMemos_Folder
        {
            get
            {
                return @"Media/Recordings";
            }
        }

        public string VoiceMemos_DB
        {
            get
            {
                return @"Media/Recordings/Recordings.db";
            }
        }

        /// <summary>
        /// 用于存放APP的文件夹
        /// </summary>
        public string IPA_Folder
        {
            get
            {
                // Has no "Media/" prefix, unlike iTunes_Control_Folder, and ends with a slash, so
                // ipa_List and file names append directly.
                return @"iTunes_Control/iTunes/";
            }
        }

        /// <summary>
        /// 记录提取出的APP的文件路径
        /// </summary>
        public string ipa_List
        {
            get
            {
                return @"iTunes_Control/iTunes/ipa_save.info";
            }
        }

        public string MyDocuments
        {
            get
            {
                return CheckPathByVersion(@"Documents");
            }
        }

        public string PDF_Folder
        {
            get
            {
                return @"Documents/Notability";
            }
        }

        /// <summary>
        /// 词典的目录
        /// </summary>
        public string weDict_Folder
        {
            get
            {
                return CheckPathByVersion(@"Documents/wedict/inner");
            }
        }

        /// <summary>
        /// 备忘录文件夹
        /// </summary>
        public string VNotes_Folder
        {
            get
            {
                return CheckPathByVersion(@"Documents/VNotes");
            }
        }

        public string Installer_Folder
        {
            get
            {
                return CheckPathByVersion(@"iTunes_Control/Installer");
            }
        }

        /// <summary>
        /// 快照大全的文件夹
        /// </summary>
        public string Pxl_SpeakEasy_Folder
        {
            get
            {
                return @"Media/DCIM/Pxl-SpeakEasy";
            }
        }

        /// <summary>
        /// 快照大全的数据库
        /// </summary>
        public string Pxl_SpeakEasy_DB
        {
            get
            {
                return @"Media/DCIM/Pxl-SpeakEasy/DownloadHistory.sqlite";
            }
        }

        //cydiaApp中同步下来的文件夹
        public string CydiaAppAutoInstallFoler
        {
            get
            {
                // Starts at "var/root" rather than under Media, with no leading slash, and is not
                // adjusted.
                return @"var/root/Media/Cydia/AutoInstall";
            }
        }

        //Installous
        public string InstallousAppAutoInstallFoler
        {
            get
            {
                return @"Media/Installous/Downloads";
            }
        }

        public iPhoneCommonPath(iDeviceInfo iphone)
        {
            // Stores the reference as given; null is accepted here, and the getters that read
            // VersionNumber unguarded will then throw NullReferenceException.
            IphoneInfo = iphone;
        }

        /// <summary>
        /// 由于jailbreaked在5.0版本中已经被替换成 evasion 
        /// 在这里对jailbreaked和evasion进行一个转换。
        /// 适用于5.0以下的系统,或者没有被jailbreaked的手机.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string CheckPathByVersion(string path)
        {

            // With a null device the version step is skipped and, since the jailbreak step is
            // skipped too, the path is returned exactly as passed.
            if (IphoneInfo != null)
            {
                // At 113 and above, segments are rewritten toward "evasion". The first Replace
                // handles "/mobile/" inside the path, e.g. "a/mobile/b" becomes "a/evasion/b". The
                // second catches "mobile/" with no slash before it, e.g. "mobile/x" becomes
                // "evasion/x".
                if (IphoneInfo.VersionNumber >= 113)
                {
                    path = path.Replace("/mobile/", "/evasion/");
                    path = path.Replace("mobile/", "evasion/"); //开始是没有/
                }
                else  //5.0以下，还原回去。
                {
                    // Below 113 the swap runs the other way, so "a/evasion/b" becomes "a/mobile/b"
                    // and "evasion/x" becomes "mobile/x".
                    path = path.Replace("/evasion/", "/mobile/"); //开始是没有/
                    path = path.Replace("evasion/", "mobile/");
                }
            }

            //如果没有越狱的话，上述结果都不适用。

            if (IphoneInfo != null && !IphoneInfo.IsJailbreaked)
            {
                // Runs after the version step and replaces every "evasion" substring, not only
                // whole segments. For a device not marked jailbroken this undoes the earlier swap:
                // "mobile/x" at 113 becomes "evasion/x" and then "mobile/x" again. A null path
                // throws from Replace whenever a device is present.
                path = path.Replace("evasion", "mobile");
            }

            return path;
        }
    }
}
