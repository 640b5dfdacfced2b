namespace MileLia
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using MileLia.EventHandler;
    using MileLia.Media;
    using MileLia.CFLib;
    using MobileDeviceInterop;
    using CoreFoundationInterop;
    using DeviceIo;
    using DeviceArchiveServices;
    using Packaging;

    /// <summary>
    /// 设备类
    /// </summary>
    public partial class iPhoneDevice : iDeviceInfo, IiDeviceInfo
    {
        #region 私有字段

        /// <summary>
        /// The identity strings below start as empty text in the constructor and are filled by
        /// CheckIdentifyInfo from the device's value dictionary. A key the device does not report
        /// leaves the empty text in place. A key that is present with a non-string value stores
        /// null through the as-cast.
        /// </summary>
        private string m_DeviceName;

        private string m_SerialNumber;

        private string m_UUID;

        private string m_DeviceType;

        private string m_ProductType;

        private string m_FirmwareVersion;

        /// <summary>
        /// Dotted system version such as "9.3.5", taken from the value dictionary. VersionNumber
        /// parses it, so every version gate in this class reads 0 until CheckIdentifyInfo has
        /// filled this field.
        /// </summary>
        private string m_ProductVersion;

        private string m_BuildVersion;

        private string m_HardwareModel;

        private string m_ModelNumber;

        private string m_RegionInfo;

        private string m_BluetoothMAC;

        private string m_WifiMac;

        private long m_ECID = 0;

        /// <summary>
        /// Filled in CheckIdentifyInfo by a direct number query against the disk domain while the
        /// session is open. It stays 0 when the value is missing or is not a CF number.
        /// </summary>
        private long m_lTotalDataCapacity = 0;

        private string m_IMEI;

        private string m_IMSI;

        private string m_ICCID;

        private string m_PhoneNumber;

        private string m_BasebandVersion;

        /// <summary>
        /// Base64 text of the raw bytes the device returns. The direct query and the dictionary
        /// path in CheckIdentifyInfo encode it the same way, so either source gives the same text.
        /// </summary>
        private string m_BasebandSerialNumber;

        private string m_BasebandNonce;

        /// <summary>
        /// Filled from the BPSN key when the dictionary has it, otherwise from the cert id key.
        /// When neither key is in the dictionary, a direct number query fills it. A failed parse
        /// leaves 0.
        /// </summary>
        private long m_BasebandGoldCertId = 0;

        private string m_strCPU;

        private string m_DeviceColor;

        private string m_EnclosureColor;

        private bool m_bSIMInserted = false;

        /// <summary>
        /// ConnectToPhone sets this when pairing fails with its special pairing code and no trust
        /// prompt is inferred. It resets the flag to false once the connection succeeds.
        /// </summary>
        private bool m_bPasswordProtected = false;

        /// <summary>
        /// Set by ConnectToPhone from the installed system apps. OnJailBreakDetectElapsed
        /// overwrites it when it reconnects the root file system.
        /// </summary>
        private bool m_bJailBreak = false;

        /// <summary>
        /// Snapshot read once in CheckIdentifyInfo. The ProhibitAppInstall property does not use it
        /// and queries the device live on every read instead.
        /// </summary>
        private bool m_bProhibitAppInstall = false;

        private bool m_bWirelessEnabled = false;

        /// <summary>
        /// True only between a successful native session start and a successful stop.
        /// DisConectSSLToDevice checks it, so a stop without an open session returns 0 without a
        /// native call.
        /// </summary>
        private bool m_bSessionStarted = false;

        private bool m_bTelephonyCapability = false;

        private bool m_bInitSuccess = false;

        /// <summary>
        /// Set only by ConnectToPhone, when pairing fails with the special pairing code and the
        /// device reports a major version of 7 or more.
        /// </summary>
        private bool m_bNeedTrust = false;

        /// <summary>
        /// Set by ConnectToPhone when the connect result equals m_nRestoreModeErrorCode. In that
        /// case the method returns false before it pairs.
        /// </summary>
        private bool m_bInRestore = false;

        /// <summary>
        /// True from construction. It becomes false only when CheckIdentifyInfo opens a session but
        /// gets no value dictionary back.
        /// </summary>
        private bool m_bIsInit = false;

        /// <summary>
        /// 设备会话锁
        /// </summary>
        internal static object sessionLock = new object();

        /// <summary>
        /// Static, so it is shared by every device instance. It guards the lazy creation of the
        /// proxies, file systems and clients below, and a slow first creation on one device holds
        /// up the first creation on all the others.
        /// </summary>
        private static object s_objMutex_GlobalAFCDevice = new object();

        /// <summary>
        /// Static lock held by AudioUsage while it walks two folders. Audio size scans therefore
        /// run one at a time across all devices.
        /// </summary>
        private static object m_csSyncGloabelHandle = new object();

        /// <summary>
        /// Created on first read of NotificationProxyCore under lock(this). StartSync, StopSync and
        /// ActivateDevice send payloads or register observers through it.
        /// </summary>
        private NotificationProxyCore m_Notification_Proxy = null;

        /// <summary>
        /// Native handle. It is retained in the constructor and released in Dispose, and Equals
        /// compares two devices by this pointer alone.
        /// </summary>
        private IntPtr m_iPhoneHandle = IntPtr.Zero;

        /// <summary>
        /// Connect result that ConnectToPhone treats as restore mode rather than as an ordinary
        /// failure. It is set once in the constructor.
        /// </summary>
        private int m_nRestoreModeErrorCode;

        /// <summary>
        /// Defaults used when the device reports no time zone. 28800 seconds is eight hours, which
        /// matches the default zone's offset.
        /// </summary>
        private string m_strTimeZone = "Asia/Shanghai";

        private double m_dTimeZoneOffsetFromUTC = 28800;

        /// <summary>
        /// Divisor used by the install methods: iMAXLoopWaitTime becomes the package size in KiB
        /// divided by this value.
        /// </summary>
        private int maxLockDownTryTimes;

        /// <summary>
        /// Divisor in OnProgressTimerElapsed, and zero turns idle progress off. The install methods
        /// overwrite the constructor's 240. For example, a 30 MiB package gives 30720 KiB / 5000 =
        /// 6, and any package under 5000 KiB gives 0.
        /// </summary>
        private int iMAXLoopWaitTime;

        /// <summary>
        /// Progress state of the install in progress. These are instance fields, so each install
        /// call on this device replaces the callback, arguments and counters left by the previous
        /// call.
        /// </summary>
        private StoryRuningProgressHandler m_pOpsCallback = null;

        private StoryRuningProgressEventArgs m_ProgressArgs = null;

        /// <summary>
        /// Set by the install methods to 5 plus the package size in KiB. For example, 2048 KiB
        /// gives 2053.
        /// </summary>
        private int m_iMaxStep;

        /// <summary>
        /// Activity counter. Every transfer or install callback increments it, and
        /// OnProgressTimerElapsed compares it with m_iLastResult to tell an idle tick from an
        /// active one.
        /// </summary>
        private int result;

        private int m_iLastResult;

        /// <summary>
        /// Number of consecutive timer ticks in which the activity counter did not move. It is
        /// scaled into progress by OnProgressTimerElapsed.
        /// </summary>
        private int m_iIdleCount;

        /// <summary>
        /// Maps the current phase's sub-progress into its window of the overall 0 to 100 scale. The
        /// install methods replace it at each phase.
        /// </summary>
        private InatallCallBackClass m_childProgress = null;

        /// <summary>
        /// Activation-state observer. ActivateDevice registers it only while it is still null, so
        /// the handler is added to the notification proxy once per device object.
        /// </summary>
        private NotificationCallBack m_ReportActivationState = null;

        /// <summary>
        /// Jailbreak detection timer created by StartJailBreakDetect. DisconnectFromPhone stops it
        /// and clears it only when it is still enabled.
        /// </summary>
        private System.Timers.Timer m_lDetectTimerStart = null;

        /// <summary>
        /// Becomes true once OnJailBreakDetectElapsed finds a matching process. From then on the
        /// timer runs every 10 s and each tick tries to open a root file system.
        /// </summary>
        private bool m_objProtocals = false;

        private MobileBackupClient m_BackupClient = null;

        private PhotoSync m_PhotoSync = null;

        private MediaSync m_MediaSync = null;

        private ArchiveClient m_RelayDownloader = null;

        #endregion

        #region 构造

        /// <summary>
        /// 初始化<see cref="iPhoneDevice"/>类的实例.
        /// </summary>
        /// <param name="device">设备指针.</param>
        public iPhoneDevice(IntPtr device)
        {
            // Strings start as empty text so that later StartsWith and IsNullOrEmpty checks see
            // empty text for a key the device never reports.
            m_DeviceName = "";
            m_SerialNumber = "";
            m_UUID = "";
            m_DeviceType = "";
            m_ProductType = "";
            m_FirmwareVersion = "";
            m_ProductVersion = "";
            m_BuildVersion = "";
            m_IMEI = "";
            m_IMSI = "";
            m_ICCID = "";
            m_PhoneNumber = "";
            m_BluetoothMAC = "";
            m_WifiMac = "";
            m_HardwareModel = "";
            m_ModelNumber = "";
            m_RegionInfo = "";
            m_BasebandVersion = "";
            m_BasebandSerialNumber = "";
            m_BasebandNonce = "";
            m_strActiveSate = string.Empty;
            m_strCPU = "";
            m_DeviceColor = "";
            m_EnclosureColor = string.Empty;
            m_objMutexMobileSync = new object();
            m_Identifyer = string.Empty;
            // Restore-mode connect code, stored per instance and compared in ConnectToPhone.
            m_nRestoreModeErrorCode = -402653144;
            m_strTimeZone = "Asia/Shanghai";
            m_dTimeZoneOffsetFromUTC = 28800;
            // Initial values. Each install method that has a progress callback recomputes
            // iMAXLoopWaitTime from the package size.
            maxLockDownTryTimes = 5000;
            iMAXLoopWaitTime = 240;
            m_bIsInit = true;
            m_iPhoneHandle = device;
            // A zero handle is stored without a retain. A non-zero handle is retained so it stays
            // valid for this object's life, and Dispose makes the matching release.
            if (device != IntPtr.Zero)
            {
                MobileDeviceNative.AMDeviceRetain(m_iPhoneHandle);
            }

            // Both flags start false and change only in ConnectToPhone.
            ConnectNeedTrust = false;
            IsInRestoreMode = false;
        }
        #endregion

        #region 事件

        /// <summary>
        /// 越狱状态变化事件
        /// </summary>
        public event System.EventHandler DeviceJailBreakChangeHandle;

        #endregion

        #region 基础属性

        /// <summary>
        /// Statistics identifier. It stays empty until FormatUDID runs, and CheckIdentifyInfo calls
        /// FormatUDID only when a Wi-Fi MAC was reported.
        /// </summary>
        private string m_Identifyer = string.Empty;

        /// <summary>
        /// 获得唯一标识符.
        /// </summary>
        public override string IdentifyerForStatistical
        {
            get
            {
                return m_Identifyer;
            }
        }

        /// <summary>
        /// Keeps the enum's default value until ConnectToPhone sets it, which it does only under
        /// the iTunes112 type when the native library is available. ToString and StartServiceSocket
        /// treat every value other than USB as the Wi-Fi path.
        /// </summary>
        private ConnectMode m_iPhoneConnectMode;

        /// <summary>
        /// 获得设备连接模式
        /// </summary>
        public override ConnectMode ConnectMode
        {
            get
            {
                return m_iPhoneConnectMode;
            }
        }

        /// <summary>
        /// Set true by ConnectToPhone once pairing has succeeded, and false by DisconnectFromPhone.
        /// BetteryState and DiskUsage return empty text while it is false.
        /// </summary>
        private bool m_bIsConnected = false;

        /// <summary>
        /// 获得设备连接状态
        /// </summary>
        public override bool IsConnected
        {
            get { return m_bIsConnected; }
        }

        /// <summary>
        /// 获得设备越狱状态
        /// </summary>
        public override bool IsJailbreaked
        {
            get { return m_bJailBreak; }
        }

        /// <summary>
        /// Updated by CheckIdentifyInfo, ActivateDevice, SetActivationKey, SetActivated and the
        /// activation notification handler, whichever ran last.
        /// </summary>
        private bool m_bActivateState = false;
        /// <summary>
        /// 获得设备激活状态
        /// </summary>
        public override bool IsActivated
        {
            get { return m_bActivateState; }
        }

        /// <summary>
        /// Raw activation text from the last CheckIdentifyInfo. The other paths that change
        /// m_bActivateState do not update it.
        /// </summary>
        private string m_strActiveSate = string.Empty;
        /// <summary>
        /// 获得激活描述串.
        /// </summary>
        public string ActivationState
        {
            get { return m_strActiveSate; }
        }

        /// <summary>
        /// 获得设备唯一标识串
        /// </summary>
        public override string UUID
        {
            get { return m_UUID; }
        }

        /// <summary>
        /// 获得设备类型 iPhone,iPad,iPod
        /// </summary>
        public override string DeviceType
        {
            get { return m_DeviceType; }
        }

        /// <summary>
        /// 设备名称.
        /// </summary>
        public override string DeviceName
        {
            get { return m_DeviceName; }
        }

        /// <summary>
        /// 获得设备系统版本号.
        /// </summary>
        public override int VersionNumber
        {
            // Turns the dotted version into a comparable integer. For 5.x and later the digits are
            // padded to three past the major part, so "5.0.1" gives "5010" and "10.3" gives
            // "10300". Lower versions are divided by ten, so "4.3.3" gives "4330", which becomes
            // 433. An empty version gives 0. A non-numeric part throws FormatException.
            get
            {
                if (string.IsNullOrEmpty(m_ProductVersion))
                {
                    return 0;
                }

                int versionValue = int.Parse(m_ProductVersion.Replace(".", "").PadRight(m_ProductVersion.Split('.')[0].Length + 3, '0'));
                // The 5000 boundary is the padded value of "5.0", so every version from 5 on keeps
                // four or more digits while earlier ones drop to three. The gates elsewhere in the
                // class compare against 5000, 6000 and 313 on this scale, and "10.0" gives 10000,
                // so it passes the 6000 gate.
                if (versionValue < 5000)
                {
                    return versionValue / 10;
                }
                else
                {
                    return versionValue;
                }
            }
        }

        /// <summary>
        /// 获得设备系统版本号字符串.
        /// </summary>
        public override string Version
        {
            get { return m_ProductVersion; }
        }

        /// <summary>
        /// 获得设备出厂序列号.
        /// </summary>
        public override string SerialNumber
        {
            get { return m_SerialNumber; }
        }

        /// <summary>
        /// 获取设备是否设置密码保护.
        /// </summary>
        public override bool IsPasswordProtected
        {
            get { return m_bPasswordProtected; }
        }

        /// <summary>
        /// 获得固件版本号（即用户所见的版本号）.
        /// </summary>
        public string FirmwareVersion
        {
            get { return m_FirmwareVersion; }
        }

        /// <summary>
        /// 获得编译号.
        /// </summary>
        public string BuildVersion
        {
            get { return m_BuildVersion; }
        }

        /// <summary>
        /// 获得设备硬件版本.
        /// </summary>
        public string HardwareModel
        {
            get { return m_HardwareModel; }
        }

        /// <summary>
        /// 获得设备型号（5c,ipad1）.
        /// </summary>
        public string ModelNumber
        {
            get { return m_ModelNumber; }
        }

        /// <summary>
        /// 获得地区信息.
        /// </summary>
        public string RegionInfo
        {
            get { return m_RegionInfo; }
        }

        /// <summary>
        /// 获得蓝牙Mac地址.
        /// </summary>
        public string BluetoothMAC
        {
            get { return m_BluetoothMAC; }
        }

        /// <summary>
        /// 获得WIFIMac地址.
        /// </summary>
        public string WifiMac
        {
            get { return m_WifiMac; }
        }

        /// <summary>
        /// 获得ECID.
        /// </summary>
        public long ECID
        {
            get { return m_ECID; }
        }

        /// <summary>
        /// 获得IMEI串.
        /// </summary>
        public string IMEI
        {
            get { return m_IMEI; }
        }

        /// <summary>
        /// 获得IMSI串.
        /// </summary>
        public string IMSI
        {
            get { return m_IMSI; }
        }

        /// <summary>
        /// 获得ICCID串.
        /// </summary>
        public string ICCID
        {
            get { return m_ICCID; }
        }

        /// <summary>
        /// 获得电话号码.
        /// </summary>
        public string PhoneNumber
        {
            get { return m_PhoneNumber; }
        }

        /// <summary>
        /// 获得基带版本.
        /// </summary>
        public string BasebandVersion
        {
            get { return m_BasebandVersion; }
        }

        /// <summary>
        /// 获得基带序列顺序号.
        /// </summary>
        public string BasebandSerialNumber
        {
            get { return m_BasebandSerialNumber; }
        }

        /// <summary>
        /// 获得基带密钥.
        /// </summary>
        public string BasebandNonce
        {
            get { return m_BasebandNonce; }
        }

        /// <summary>
        /// 获得基带黄金证书ID.
        /// </summary>
        public long BasebandGoldCertId
        {
            get { return m_BasebandGoldCertId; }
        }

        /// <summary>
        /// 获得CPU架构.
        /// </summary>
        public string CPUArch
        {
            get { return m_strCPU; }
        }

        /// <summary>
        /// 获得设备颜色串.
        /// </summary>
        public string DeviceColor
        {
            get { return m_DeviceColor; }
        }

        /// <summary>
        /// 获得设备机身颜色串.
        /// </summary>
        public string EnclosureColor
        {
            get { return m_EnclosureColor; }
        }

        /// <summary>
        /// 获取所在时区
        /// </summary>
        public string TimeZone
        {
            get { return m_strTimeZone; }
        }

        /// <summary>
        /// 获取所在时区偏移量（s）
        /// </summary>
        public double TimeZoneOffsetFromUTC
        {
            get { return m_dTimeZoneOffsetFromUTC; }
        }

        /// <summary>
        /// 获得设备是否检测到Sim卡是否插入.
        /// </summary>
        public override bool IsSimInsterted
        {
            get { return m_bSIMInserted; }
        }

        /// <summary>
        /// 获得设备是否具有电话功能.
        /// </summary>
        public bool TelephonyCapability
        {
            get { return m_bTelephonyCapability; }

            private set
            {
                m_bTelephonyCapability = value;
            }
        }

        /// <summary>
        /// SERVER允许APP安装
        /// </summary>
        public override bool ProhibitAppInstall
        {
            get
            {
                // Queries the device on every read, opening and closing its own connection and
                // session through QueryDeviceValue. It returns false when the device cannot be
                // reached or the key is absent, and Convert.ToBoolean accepts either a boxed bool
                // or "true"/"false" text.
                object objProhibitInstall = QueryDeviceValue(CoreDeviceConstants.NP_LD_SERVICE_SHELL_STORE_DOMAIN, CoreDeviceConstants.NP_LD_SERVICE_SHELL_STORE_ALLOW_INSTALL);
                if (objProhibitInstall != null)
                {
                    return Convert.ToBoolean(objProhibitInstall);
                }

                return false;
            }
        }

        /// <summary>
        /// afc句柄
        /// </summary>
        public IntPtr AFCHandle
        {
            get
            {
                // Reading MediaFileSystem creates the media file system on first use. The handle
                // returned is that object's session handle, so it is only meaningful after the
                // media file system has connected.
                return ((FileSystemBase)MediaFileSystem).GetSessionHandle();
            }
        }

        /// <summary>
        /// 读取当前连接标识
        /// </summary>
        /// <returns>连接标识</returns>
        internal int ReadStatus()
        {
            // A connection id of 0 or less triggers one retry inside a freshly connected session,
            // and the session and connection are closed again afterward. If the connect itself
            // fails, the first reading is returned unchanged, and the session start result is not
            // checked before the second reading.
            int iReturn = MobileDeviceNative.AMDeviceGetConnectionID(m_iPhoneHandle);
            if (iReturn <= 0 && JailBreak_Chk() == 0)
            {
                DeviceConnectSSLEx();
                iReturn = MobileDeviceNative.AMDeviceGetConnectionID(m_iPhoneHandle);
                DisConectSSLToDevice();
                HouseArrestDisconnected();
            }

            return iReturn;
        }

        /// <summary>
        /// 是否需要信任
        /// </summary>
        public bool ConnectNeedTrust
        {
            get { return m_bNeedTrust; }

            private set { m_bNeedTrust = value; }
        }

        /// <summary>
        /// 返回设备连接句柄
        /// </summary>
        /// <returns>句柄</returns>
        internal IntPtr GetNativeHandle()
        {
            // Returns the stored pointer without an extra retain. Its lifetime is still tied to
            // this object's Dispose.
            return m_iPhoneHandle;
        }

        /// <summary>
        /// 充电状态
        /// </summary>
        public string BetteryState
        {
            get
            {
                // Returns empty text when the device is not connected. It also returns empty text
                // when the connect, the session or the value copy fails, because the battery
                // dictionary is then never read.
                if (IsConnected == false)
                {
                    return string.Empty;
                }

                IntPtr cfObject = IntPtr.Zero;
                StringBuilder sbBatteryState = new StringBuilder();
                // DeviceConnectSSLEx and DisConectSSLToDevice take the same lock again. Monitor
                // locks are reentrant, so the nested calls do not block this thread.
                lock (sessionLock)
                {
                    int iRet = JailBreak_Chk();
                    if (iRet == 0)
                    {
                        iRet = DeviceConnectSSLEx();
                        if (iRet == 0)
                        {
                            try
                            {
                                // The domain string and the copied dictionary are both released as
                                // soon as they have been used. The dictionary is released after
                                // CFConverter has built a managed copy of it.
                                IntPtr cfDomain = CFConverter.ToCFObject("com.apple.mobile.battery");
                                cfObject = MobileDeviceNative.AMDeviceCopyValue(m_iPhoneHandle, cfDomain, IntPtr.Zero);
                                CoreFoundationNativeMethods.Release(cfDomain);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("BetteryState error, msg:" + ex.Message);
                            }

                            DisConectSSLToDevice();
                        }

                        HouseArrestDisconnected();
                    }
                }

                if (cfObject != IntPtr.Zero)
                {
                    Dictionary<object, object> battery = CFConverter.FromCFObject(cfObject) as Dictionary<object, object>;
                    CoreFoundationNativeMethods.Release(cfObject);
                    if (battery != null)
                    {
                        if (battery.ContainsKey("BatteryCurrentCapacity"))
                        {
                            try
                            {
                                // A non-integer capacity throws inside the try, and the percentage
                                // text is then left out. For example, capacity 80 with charging
                                // true gives "80 %" followed by the charging text.
                                sbBatteryState.Append(int.Parse(battery["BatteryCurrentCapacity"].ToString()));
                                sbBatteryState.Append(" %");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("BetteryState error, msg:" + ex.Message);
                                Trace.WriteLine("fail to assign BetteryState" + battery["BatteryCurrentCapacity"]);
                            }
                        }

                        if (battery.ContainsKey("BatteryIsCharging") && bool.Parse(battery["BatteryIsCharging"].ToString()))
                        {
                            sbBatteryState.Append(" ，正在充电！！");
                        }
                    }
                }

                return sbBatteryState.ToString();
            }
        }

        /// <summary>
        /// 通知服务代理对象
        /// </summary>
        public NotificationProxyCore NotificationProxyCore
        {
            get
            {
                // Locks on the instance itself, unlike the other lazy members, which share the
                // static mutex.
                lock (this)
                {
                    if (m_Notification_Proxy == null)
                    {
                        m_Notification_Proxy = new NotificationProxyCore(this);
                    }
                }

                return m_Notification_Proxy;
            }
        }

        /// <summary>
        /// 是否初始化成功
        /// </summary>
        public bool IsInitSuccess
        {
            get { return m_bInitSuccess; }

            private set { m_bInitSuccess = value; }
        }

        /// <summary>
        /// 磁盘及媒体库占用统计
        /// </summary>
        public string DiskUsage
        {
            get
            {
                // GetCoreDiskUsage opens and closes its own session before anything else here
                // runs, so total, available and application figures always come from the device's
                // disk domain unless the InternalDisk figure below replaces them.
                StringBuilder diskInfomation = new StringBuilder();
                CoreDiskUsage coreDiskUsage = GetCoreDiskUsage();
                long mediaSz_audio = 0;
                long mediaSz_video = 0;
                long mediaSz_camera = 0;
                long mediaSz_photo = 0;
                long mediaSz_ibook = 0;

                // Newer devices under the iTunes112 type take their media sizes from the backup
                // service's disk-usage dictionary. All other cases walk the device's folders
                // through the file-system properties, which can take long on large libraries.
                if (VersionNumber >= 5000 && DeviceManager.Instance.iTunesVersionInfo != null && DeviceManager.Instance.ITunesType == iTunesVersionType.iTunes112)
                {
                    if (IsConnected == false)
                    {
                        return string.Empty;
                    }

                    // An empty dictionary leaves every media bucket at 0, and the report then
                    // shows only total, other and free space.
                    Dictionary<object, object> dicInfo = GetBackupClient().QueryDiskUsage();
                    if (dicInfo.Count > 0)
                    {
                        if (dicInfo.ContainsKey("InternalDisk"))
                        {
                            Dictionary<object, object> dicStats = dicInfo["InternalDisk"] as Dictionary<object, object>;
                            if (dicStats != null)
                            {
                                long FilesizeTotal = 0;
                                if (dicStats.ContainsKey("TotalDataCapacity"))
                                {
                                    long.TryParse(dicStats["TotalDataCapacity"].ToString(), out FilesizeTotal);
                                }

                                // The InternalDisk total, when present, replaces the application
                                // usage read from the disk domain. A missing or unparsable value
                                // sets it to 0, because FilesizeTotal starts at 0 and TryParse
                                // writes 0 on failure.
                                coreDiskUsage.MobileApplicationUsage = FilesizeTotal;
                                if (dicStats.ContainsKey("Count"))
                                {
                                    int ilFilescount = 0;
                                    int.TryParse(dicStats["Count"].ToString(), out ilFilescount);
                                }
                            }
                        }

                        // Each SumOfValue call reads one named sub-dictionary's TotalDataCapacity
                        // and adds 0 when that key is missing. The target bucket of each sum is
                        // fixed by the assignments here, and the report's labels follow those
                        // buckets.
                        mediaSz_ibook = SumOfValue(dicInfo, "Audio");
                        if (dicInfo.ContainsKey("Video"))
                        {
                            Dictionary<object, object> dicVideo = dicInfo["Video"] as Dictionary<object, object>;
                            mediaSz_camera = SumOfValue(dicVideo, "CameraRoll");
                            mediaSz_photo = SumOfValue(dicVideo, "Video");
                        }

                        mediaSz_audio += SumOfValue(dicInfo, "MediaResources");
                        mediaSz_audio += SumOfValue(dicInfo, "Podcast");
                        if (dicInfo.ContainsKey("Books"))
                        {
                            Dictionary<object, object> dicBook = dicInfo["Books"] as Dictionary<object, object>;
                            mediaSz_audio += SumOfValue(dicBook, "Books");
                            mediaSz_video += SumOfValue(dicBook, "Audiobooks");
                            mediaSz_video += SumOfValue(dicBook, "Podcast");
                            mediaSz_video += SumOfValue(dicBook, "Ringtones");
                            mediaSz_video += SumOfValue(dicBook, "VoiceMemos");
                            mediaSz_video += SumOfValue(dicBook, "Voicemail");
                        }
                    }
                }
                else
                {
                    mediaSz_audio = AudioUsage;
                    mediaSz_video = VideoUsage;
                    mediaSz_camera = CamaraUsage;
                    mediaSz_photo = PhotoUsage;
                    mediaSz_ibook = BookUsage;
                }

                // Each value is right-aligned in a 15-character field. The total, other and
                // free-space lines always appear, while audio, video, photo, application and iBook
                // lines are left out when their value is 0.
                diskInfomation.Append(string.Format("总容量:{0,15}  \n", coreDiskUsage.TotalDataCapacity));
                if (mediaSz_audio != 0)
                {
                    diskInfomation.Append(string.Format("音频:{0,15}  \n", mediaSz_audio));
                }

                if (mediaSz_video != 0)
                {
                    diskInfomation.Append(string.Format("视频:{0,15}  \n", mediaSz_video));
                }

                if ((mediaSz_photo + mediaSz_camera) != 0)
                {
                    diskInfomation.Append(string.Format("照片:{0,15}  \n", (mediaSz_photo + mediaSz_camera)));
                }

                if (coreDiskUsage.MobileApplicationUsage != 0)
                {
                    diskInfomation.Append(string.Format("应用程序:{0,15}  \n", coreDiskUsage.MobileApplicationUsage));
                }

                if (mediaSz_ibook != 0)
                {
                    diskInfomation.Append(string.Format("iBook:{0,15}  \n", mediaSz_ibook));
                }

                // Space not claimed by any bucket. For example, total 64000, available 20000, apps
                // 10000, audio 3000 and photos 5000 give other = 26000. No clamp is applied, so
                // the value goes negative when the buckets sum to more than the used space.
                long other = coreDiskUsage.TotalDataCapacity - coreDiskUsage.AmountDataAvailable - coreDiskUsage.MobileApplicationUsage -
                mediaSz_audio - mediaSz_video - mediaSz_camera - mediaSz_photo - mediaSz_ibook;

                diskInfomation.Append(string.Format("其他:{0,15}  \n", other));
                diskInfomation.Append(string.Format("可用空间:{0,15}  \n", coreDiskUsage.AmountDataAvailable));

                return diskInfomation.ToString();
            }
        }

        /// <summary>
        /// 音频大小统计
        /// </summary>
        public long AudioUsage
        {
            get
            {
                long nLength = 0;
                // The static lock makes audio scans run one at a time across every device. Both
                // folder walks run under it and add to one length.
                lock (m_csSyncGloabelHandle)
                {
                    nLength = this.MyGetFileLength(CommonPath.iTunes_Control_Folder, "mp3") + this.MyGetFileLength(CommonPath.VoiceMemos_Folder, "m4a");
                }

                return nLength;
            }
        }

        /// <summary>
        /// 视频大小统计
        /// </summary>
        public long VideoUsage
        {
            get
            {
                // Counts only names ending in "mp4" below the Music subfolder. Each file is
                // rounded up to a 4096-byte block by MyGetFileLength.
                return this.MyGetFileLength(CommonPath.iTunes_Control_Folder + "/Music", "mp4");
            }
        }

        /// <summary>
        /// 照片大小
        /// </summary>
        public long CamaraUsage
        {
            get
            {
                // Counts every file under the folder, whatever its extension, rounded per file to
                // 4096-byte blocks.
                return this.FileOrFolderSize(CommonPath.Camera_Folder);
            }
        }

        /// <summary>
        /// 相片大小
        /// </summary>
        public long PhotoUsage
        {
            get
            {
                return this.FileOrFolderSize(CommonPath.PhotosLibrary_Folder);
            }
        }

        /// <summary>
        /// Book Size 低系统版本在0字节
        /// </summary>
        public long BookUsage
        {
            get
            {
                // On VersionNumber's scale "3.1.3" becomes 313, so devices up to that version
                // report 0 without touching the file system.
                if (VersionNumber <= 313)
                {
                    return 0;
                }

                return this.FileOrFolderSize(CommonPath.iBook_Folder + "/Book");
            }
        }

        /// <summary>
        /// 是否在Recovery模式下
        /// </summary>
        public bool IsInRestoreMode
        {
            get { return m_bInRestore; }

            private set { m_bInRestore = value; }
        }

        /// <summary>
        /// Created on first use under the static mutex. DisconnectFromPhone disposes it and clears
        /// it, so the next read after a reconnect builds a new proxy.
        /// </summary>
        private InstallationProxyCore m_installproxy = null;
        /// <summary>
        /// 应用操作.
        /// </summary>
        public override InstallationProxyCore InstallationProxyCore
        {
            get
            {
                if (m_installproxy == null)
                {
                    lock (s_objMutex_GlobalAFCDevice)
                    {
                        if (m_installproxy == null)
                        {
                            m_installproxy = new InstallationProxyCore(this);
                        }
                    }
                }

                return m_installproxy;
            }
        }

        /// <summary>
        /// Cleared, without disposal, by DisconnectFromPhone. The next read creates a new,
        /// unconnected media file system.
        /// </summary>
        private FileSystemBase m_Media = null;
        /// <summary>
        /// Gets 公用用户目录.
        /// </summary>
        public override IDeviceFileSystem MediaFileSystem
        {
            get
            {
                if (m_Media == null)
                {
                    lock (s_objMutex_GlobalAFCDevice)
                    {
                        if (m_Media == null)
                        {
                            m_Media = new MediaFileSystem(this);
                        }
                    }
                }

                return m_Media;
            }
        }

        /// <summary>
        /// Cleared by DisconnectFromPhone. When the device is not jailbroken, ConnectToPhone points
        /// it at the media session.
        /// </summary>
        private FileSystemBase m_Root = null;

        /// <summary>
        /// Gets 设备根目录.
        /// </summary>
        public override IDeviceFileSystem RootFileSystem
        {
            get
            {
                if (m_Root == null)
                {
                    lock (s_objMutex_GlobalAFCDevice)
                    {
                        if (m_Root == null)
                        {
                            // Reads MediaFileSystem while it holds the same static mutex. Monitor
                            // locks are reentrant, so the nested lazy creation does not deadlock.
                            m_Root = new RootFileSystem(this, this.MediaFileSystem);
                        }
                    }
                }

                return m_Root;
            }
        }

        /// <summary>
        /// app媒体库操作
        /// </summary>
        private AppVendFolderManager m_VendFolderManager = null;

        /// <summary>
        /// 应用程序共享目录操作
        /// </summary>
        public override AppVendFolderManager VendFolderManager
        {
            get
            {
                if (m_VendFolderManager == null)
                {
                    // Built without the mutex. DisconnectFromPhone does not clear it, so one
                    // instance lasts across reconnects.
                    m_VendFolderManager = new AppVendFolderManager(this);
                }

                return m_VendFolderManager;
            }
        }

        private SpringBoardCore m_springboard = null;

        /// <summary>
        /// 桌面操作代理类
        /// </summary>
        public override SpringBoardCore SpringBoardClient
        {
            get
            {
                if (m_springboard == null)
                {
                    lock (s_objMutex_GlobalAFCDevice)
                    {
                        if (m_springboard == null)
                        {
                            // Created under the static mutex. DisconnectFromPhone closes its
                            // service connection and clears it.
                            m_springboard = new SpringBoardCore(this);
                        }
                    }
                }

                return m_springboard;
            }
        }

        /// <summary>
        /// 照片同步操作
        /// </summary>
        public PhotoSync PhotoManager
        {
            get
            {
                if (m_PhotoSync == null)
                {
                    lock (s_objMutex_GlobalAFCDevice)
                    {
                        if (m_PhotoSync == null)
                        {
                            // DisconnectFromPhone does not clear this or the media sync object, so
                            // they persist across reconnects.
                            m_PhotoSync = new PhotoSync(this);
                        }
                    }
                }

                return m_PhotoSync;
            }
        }

        /// <summary>
        /// 媒体同步操作
        /// </summary>
        public MediaSync MediaManager
        {
            get
            {
                if (m_MediaSync == null)
                {
                    lock (s_objMutex_GlobalAFCDevice)
                    {
                        if (m_MediaSync == null)
                        {
                            m_MediaSync = new MediaSync(this);
                        }
                    }
                }

                return m_MediaSync;
            }
        }

        #endregion

        #region 内部方法

        /// <summary>
        /// 查询当前配对是否有效
        /// </summary>
        /// <returns>TRUE已配对且有效 FALSE未配对或无效</returns>
        private bool IsLockedWithPasswordChk()
        {
            // Returns true only when the device reports it is paired (a non-zero result) and the
            // pairing also validates with 0. Any exception counts as not paired, and
            // ConnectToPhone then tries to pair.
            bool fRet = false;
            try
            {
                int iRet = MobileDeviceNative.AMDeviceIsPaired(m_iPhoneHandle);
                if (iRet != 0)
                {
                    iRet = MobileDeviceNative.AMDeviceValidatePairing(m_iPhoneHandle);
                    fRet = (iRet == 0);
                }
            }
            catch (Exception)
            {
            }

            return fRet;
        }

        /// <summary>
        /// 获取备份服务客户端
        /// </summary>
        /// <returns>备份服务客户端</returns>
        internal MobileBackupClient GetBackupClient()
        {
            // Disposed and cleared by DisconnectFromPhone. DiskUsage uses it for its disk-usage
            // query.
            if (m_BackupClient == null)
            {
                lock (s_objMutex_GlobalAFCDevice)
                {
                    if (m_BackupClient == null)
                    {
                        m_BackupClient = new MobileBackupClient(this);
                    }
                }
            }

            return m_BackupClient;
        }

        /// <summary>
        /// 获取文件中继下载客户端
        /// </summary>
        /// <returns>中继下载客户端</returns>
        internal ArchiveClient GetRelayDownloader()
        {
            // DisconnectFromPhone does not clear it, so the relay client persists across
            // reconnects.
            if (m_RelayDownloader == null)
            {
                lock (s_objMutex_GlobalAFCDevice)
                {
                    if (m_RelayDownloader == null)
                    {
                        m_RelayDownloader = new ArchiveClient(this);
                    }
                }
            }

            return m_RelayDownloader;
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <returns>操作结果码</returns>
        private int JailBreak_Chk()
        {
            // Despite the name, this only opens the native connection. The preset code is returned
            // when the native call throws, and callers treat any non-zero value as failure.
            int iRet = -402653183;
            try
            {
                iRet = MobileDeviceNative.AMDeviceConnect(m_iPhoneHandle);
                return iRet;
            }
            catch (Exception)
            {
            }

            return iRet;
        }

        /// <summary>
        /// 断开设备连接
        /// </summary>
        /// <returns>操作结果码</returns>
        private int HouseArrestDisconnected()
        {
            int iRet = -402653183;
            try
            {
                // Closes the native connection. Callers run it after DisConectSSLToDevice so the
                // session ends before its connection does.
                iRet = MobileDeviceNative.AMDeviceDisconnect(m_iPhoneHandle);
                return iRet;
            }
            catch (Exception)
            {
            }

            return iRet;
        }

        /// <summary>
        /// 与设备配对
        /// </summary>
        /// <returns>操作结果码</returns>
        private int PairDevice()
        {
            int iRet = -402653183;
            try
            {
                // Exceptions are logged and turned into the preset failure code. ConnectToPhone
                // checks this result for its special pairing code.
                iRet = MobileDeviceNative.AMDevicePair(m_iPhoneHandle);
                return iRet;
            }
            catch (Exception ex)
            {
                Console.WriteLine("PairDevice error, msg:" + ex.Message);
            }

            return iRet;
        }

        /// <summary>
        /// 开启会话
        /// </summary>
        /// <returns>操作结果码</returns>
        private int DeviceConnectSSLEx()
        {
            lock (sessionLock)
            {
                int iRet = -402653183;
                try
                {
                    // Must run on an already connected handle. The lock keeps m_bSessionStarted
                    // consistent with the native session for every thread.
                    iRet = MobileDeviceNative.AMDeviceStartSession(m_iPhoneHandle);
                    // For this one session result the pairing is dropped and made again. The
                    // failure code is still returned, so the caller skips its query, and a later
                    // attempt can start on the new pairing.
                    if (iRet == -402653156)
                    {
                        if (MobileDeviceNative.AMDeviceUnpair(m_iPhoneHandle) == 0)
                        {
                            PairDevice();
                        }
                    }
                    else if (iRet == 0)
                    {
                        m_bSessionStarted = true;
                    }
                }
                catch (Exception)
                {
                }

                return iRet;
            }
        }

        /// <summary>
        /// 结束会话
        /// </summary>
        /// <returns>操作结果码</returns>
        private int DisConectSSLToDevice()
        {
            lock (sessionLock)
            {
                // Returns 0 without a native call when no session is open. That makes the method
                // harmless on paths where the session start failed.
                if (!m_bSessionStarted)
                {
                    return 0;
                }

                int iRet = -402653183;
                try
                {
                    iRet = MobileDeviceNative.AMDeviceStopSession(m_iPhoneHandle);
                    if (iRet == 0)
                    {
                        m_bSessionStarted = false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("StopSession error, msg:" + ex.Message);
                }

                return iRet;
            }
        }

        /// <summary>
        /// 设备唯一识别信息
        /// </summary>
        private void CheckIdentifyInfo()
        {
            // Reads the device's values inside one connection and session: the full value
            // dictionary plus a few direct queries for keys the dictionary may lack. It then
            // closes both and parses the managed dictionary offline. If the connect or session
            // fails, identify stays null and every field keeps its earlier value.
            Dictionary<object, object> identify = null;
            string strActivationState = string.Empty;
            if (JailBreak_Chk() == 0)
            {
                if (DeviceConnectSSLEx() == 0)
                {
                    // With both domain and key zero, the call returns a dictionary, and the rest
                    // of the method searches it for each identity key.
                    identify = CFConverter.FromCFObject(MobileDeviceNative.AMDeviceCopyValue(m_iPhoneHandle, IntPtr.Zero, IntPtr.Zero)) as Dictionary<object, object>;
                    m_lTotalDataCapacity = CFTryGetNumberValue(CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_DEVICE_DOMAIN), CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_TotalDataCapacity));
                    // This early return inside the session stops the session and disconnects first.
                    if (identify == null)
                    {
                        m_bIsInit = false;
                        DisConectSSLToDevice();
                        HouseArrestDisconnected();
                        return;
                    }

                    if (identify.ContainsKey(CoreDeviceConstants.NP_LD_DEVICE_PRODUCT_VERSION_KEY))
                    {
                        // The version is stored before the colour gate because VersionNumber reads
                        // m_ProductVersion.
                        m_ProductVersion = identify[CoreDeviceConstants.NP_LD_DEVICE_PRODUCT_VERSION_KEY] as string;
                    }

                    // 6000 is "6.0" on VersionNumber's scale. The enclosure colour is queried
                    // directly only from that version on.
                    if (this.VersionNumber >= 6000)
                    {
                        m_EnclosureColor = CFTryGetStringValue(IntPtr.Zero, CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_DEVICE_ENCLOSURE_COLOR_KEY));
                    }

                    // The direct query runs only when the dictionary lacks the key. When the key
                    // is present, the dictionary value is encoded later instead, so only one of
                    // the two paths runs.
                    if (!identify.ContainsKey(CoreDeviceConstants.NP_LD_BASEBAND_SERIAL_NUMBER_KEY))
                    {
                        byte[] bytesKey = CFConverter.FromCFObject(MobileDeviceNative.AMDeviceCopyValue(m_iPhoneHandle, IntPtr.Zero, CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_BASEBAND_SERIAL_NUMBER_KEY))) as byte[];
                        if (bytesKey != null)
                        {
                            m_BasebandSerialNumber = System.Convert.ToBase64String(bytesKey);
                        }
                    }

                    if (!identify.ContainsKey(CoreDeviceConstants.NP_LD_BASEBAND_NONCE_KEY))
                    {
                        byte[] nonce = CFConverter.FromCFObject(MobileDeviceNative.AMDeviceCopyValue(m_iPhoneHandle, IntPtr.Zero, CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_BASEBAND_NONCE_KEY))) as byte[];
                        if (nonce != null)
                        {
                            m_BasebandNonce = System.Convert.ToBase64String(nonce);
                        }
                    }

                    // A direct cert id query runs only when neither key is in the dictionary. When
                    // either key is there, the dictionary parse further down fills the field.
                    if (!identify.ContainsKey(CoreDeviceConstants.NP_LD_BPSN_KEY) && !identify.ContainsKey(CoreDeviceConstants.NP_LD_BASEBAND_CERT_ID_KEY))
                    {
                        m_BasebandGoldCertId = CFTryGetNumberValue(IntPtr.Zero, CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_BASEBAND_CERT_ID_KEY));
                    }

                    // A missing or non-boolean value reads as false, because CFTryGetBooleanValue
                    // defaults to false.
                    m_bWirelessEnabled = CFTryGetBooleanValue(CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_DOMAIN_userintereface_device_name), CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_WIRELESS_ENABLED_KEY));
                    m_bProhibitAppInstall = CFTryGetBooleanValue(CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_DOMAIN_shell_store_restriction), CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_SERVICE_SHELL_STORE_INSTALL));

                    // The session is closed before parsing, because the rest only reads the
                    // managed dictionary.
                    DisConectSSLToDevice();
                }

                HouseArrestDisconnected();
            }

            if (identify == null)
            {
                return;
            }

            if (identify.ContainsKey("ActivationState"))
            {
                strActivationState = m_strActiveSate = identify["ActivationState"] as string;

                // Counts as activated unless the text is empty, is the unrecognized marker, or is
                // "Unactivated".
                m_bActivateState = !string.IsNullOrEmpty(strActivationState) && strActivationState != "MobileDeviceActivationStateUnrecognized" && strActivationState != "Unactivated";
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_USERINTERFACE_DEVICE_NAME))
            {
                m_DeviceName = identify[CoreDeviceConstants.NP_USERINTERFACE_DEVICE_NAME] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_SERIAL_NUMBER_KEY))
            {
                m_SerialNumber = identify[CoreDeviceConstants.NP_LD_SERIAL_NUMBER_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_DEVICE_HARDWARE_VERSON_KEY))
            {
                m_HardwareModel = identify[CoreDeviceConstants.NP_LD_DEVICE_HARDWARE_VERSON_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_DEVICE_CLASS_KEY))
            {
                m_DeviceType = identify[CoreDeviceConstants.NP_LD_DEVICE_CLASS_KEY] as string;
                // A device class containing "cn" in any case is replaced by RegionInfoGet's result
                // for the hardware model when that result is non-empty. m_HardwareModel is read
                // just above, so that step must stay first.
                if (!string.IsNullOrEmpty(m_DeviceType) && m_DeviceType.ToLower().Contains("cn"))
                {
                    string strRegionInfo = iDeviceInfo.RegionInfoGet(m_HardwareModel);
                    if (!string.IsNullOrEmpty(strRegionInfo))
                    {
                        m_DeviceType = strRegionInfo;
                    }
                }
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_DEVICE_PRODUCT_TYPE_KEY))
            {
                m_ProductType = identify[CoreDeviceConstants.NP_LD_DEVICE_PRODUCT_TYPE_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_PRODUCT_TYPE_KEY))
            {
                m_FirmwareVersion = identify[CoreDeviceConstants.NP_LD_PRODUCT_TYPE_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_FIRMWARE_VERSION_KEY))
            {
                m_BuildVersion = identify[CoreDeviceConstants.NP_LD_FIRMWARE_VERSION_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_IMEI_KEY))
            {
                m_IMEI = identify[CoreDeviceConstants.NP_LD_IMEI_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_IMSI_KEY))
            {
                m_IMSI = identify[CoreDeviceConstants.NP_LD_IMSI_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_SIMSTATUS_KEY))
            {
                m_ICCID = identify[CoreDeviceConstants.NP_LD_SIMSTATUS_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_PHONENUMBER_KEY))
            {
                m_PhoneNumber = identify[CoreDeviceConstants.NP_LD_PHONENUMBER_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_BLUETOOTHADDR_KEY))
            {
                m_BluetoothMAC = identify[CoreDeviceConstants.NP_LD_BLUETOOTHADDR_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_WIFIADDR_KEY))
            {
                m_WifiMac = identify[CoreDeviceConstants.NP_LD_WIFIADDR_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_ECID_KEY))
            {
                // TryParse works on the value's text and always writes its out argument, so an
                // unparsable ECID sets the field to 0.
                long.TryParse(identify[CoreDeviceConstants.NP_LD_ECID_KEY].ToString(), out m_ECID);
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_MODEL_NUMBER_KEY))
            {
                m_ModelNumber = identify[CoreDeviceConstants.NP_LD_MODEL_NUMBER_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_locale_KEY))
            {
                m_RegionInfo = identify[CoreDeviceConstants.NP_LD_locale_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_BASEBAND_VERSION_KEY))
            {
                m_BasebandVersion = identify[CoreDeviceConstants.NP_LD_BASEBAND_VERSION_KEY] as string;
            }

            byte[] bytesKeyTemp = null;
            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_BASEBAND_NONCE_KEY))
            {
                bytesKeyTemp = identify[CoreDeviceConstants.NP_LD_BASEBAND_NONCE_KEY] as byte[];
                if (bytesKeyTemp != null)
                {
                    m_BasebandNonce = System.Convert.ToBase64String(bytesKeyTemp);
                }
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_CPU_ARCHITECTURE_KEY))
            {
                m_strCPU = identify[CoreDeviceConstants.NP_LD_CPU_ARCHITECTURE_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_DEVICE_COLOR_KEY))
            {
                m_DeviceColor = identify[CoreDeviceConstants.NP_LD_DEVICE_COLOR_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_TIMEZONE_KEY))
            {
                m_strTimeZone = identify[CoreDeviceConstants.NP_LD_TIMEZONE_KEY] as string;
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_TIMEZONEOFFSET_KEY))
            {
                m_dTimeZoneOffsetFromUTC = Convert.ToDouble(identify[CoreDeviceConstants.NP_LD_TIMEZONEOFFSET_KEY]);
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_BASEBAND_SERIAL_NUMBER_KEY))
            {
                bytesKeyTemp = identify[CoreDeviceConstants.NP_LD_BASEBAND_SERIAL_NUMBER_KEY] as byte[];
                if (bytesKeyTemp != null)
                {
                    m_BasebandSerialNumber = System.Convert.ToBase64String(bytesKeyTemp);
                }
            }

            // The BPSN key takes priority over the cert id key. Either one's unparsable text
            // leaves 0.
            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_BPSN_KEY))
            {
                long.TryParse(identify[CoreDeviceConstants.NP_LD_BPSN_KEY].ToString(), out m_BasebandGoldCertId);
            }
            else if (identify.ContainsKey(CoreDeviceConstants.NP_LD_BASEBAND_CERT_ID_KEY))
            {
                long.TryParse(identify[CoreDeviceConstants.NP_LD_BASEBAND_CERT_ID_KEY].ToString(), out m_BasebandGoldCertId);
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_DEVICE_REGION_KEY))
            {
                strActivationState = identify[CoreDeviceConstants.NP_LD_DEVICE_REGION_KEY] as string;

                // The region value decides SIM presence: any non-empty value other than the
                // unrecognized marker counts as inserted. The local variable is reused for it.
                m_bSIMInserted = !string.IsNullOrEmpty(strActivationState) && strActivationState != "MobileDeviceActivationStateUnrecognized";
            }

            if (identify.ContainsKey(CoreDeviceConstants.NP_LD_HasTelephonyCommunications))
            {
                TelephonyCapability = Convert.ToBoolean(identify[CoreDeviceConstants.NP_LD_HasTelephonyCommunications]);
            }

            if (!string.IsNullOrEmpty(m_WifiMac))
            {
                // The statistics identifier is built from the Wi-Fi MAC. Devices without one keep
                // an empty identifier.
                FormatUDID(m_WifiMac);
            }
        }

        /// <summary>
        /// 生成统计用标识
        /// </summary>
        /// <param name="strInfo">地址信息.</param>
        private void FormatUDID(string strInfo)
        {
            // Starts from the UUID. Device types that match none of the listed prefixes are
            // switched to the fixed "MD5=Z" prefix plus the Base64 of the upper-cased text without
            // dashes, so "ab-cd" becomes "ABCD", then "QUJDRA==", then "MD5=ZQUJDRA==". The region
            // replacement in CheckIdentifyInfo can change m_DeviceType and so which branch
            // applies.
            m_Identifyer = UUID;
            if (!m_DeviceType.StartsWith("iPod", StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith("iPad", StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith("Watch", StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith("Tv", StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith(MileLia.ConstField.DeviceType.Device_TV_2, StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith(MileLia.ConstField.DeviceType.Device_TV_3, StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith(MileLia.ConstField.DeviceType.Device_TV_4, StringComparison.OrdinalIgnoreCase)
                && !m_DeviceType.StartsWith(MileLia.ConstField.DeviceType.Device_TV_5, StringComparison.OrdinalIgnoreCase))
            {
                string strSNValue = string.Empty;
                if (!string.IsNullOrEmpty(strInfo))
                {
                    byte[] bUtf8Info = Encoding.UTF8.GetBytes(strInfo.Replace("-", "").ToUpper());
                    strSNValue = System.Convert.ToBase64String(bUtf8Info);
                }

                if (!string.IsNullOrEmpty(strSNValue))
                {
                    m_Identifyer = "MD5=Z" + strSNValue;
                }
            }
        }

        /// <summary>
        /// 读取节点信息并转换
        /// </summary>
        /// <param name="cfServiceDomain">服务域.</param>
        /// <param name="cfNodeName">节点名称.</param>
        /// <param name="converter">结果转换方法.</param>
        /// <returns>节点值.</returns>
        private object ControlInvoke(IntPtr cfServiceDomain, IntPtr cfNodeName, NativeResultFunc converter)
        {
            // Takes ownership of both CF inputs and releases them in finally, so callers must pass
            // newly created CF objects and must not use them afterward. The copied value is also
            // released, so the converter must return a managed copy. Any exception gives null.
            IntPtr myArray = IntPtr.Zero;
            try
            {
                myArray = MobileDeviceNative.AMDeviceCopyValue(m_iPhoneHandle, cfServiceDomain, cfNodeName);
                return converter(myArray);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (myArray != IntPtr.Zero)
                {
                    CoreFoundationNativeMethods.Release(myArray);
                    myArray = IntPtr.Zero;
                }

                if (cfServiceDomain != IntPtr.Zero)
                {
                    CoreFoundationNativeMethods.Release(cfServiceDomain);
                    cfServiceDomain = IntPtr.Zero;
                }

                if (cfNodeName != IntPtr.Zero)
                {
                    CoreFoundationNativeMethods.Release(cfNodeName);
                    cfNodeName = IntPtr.Zero;
                }
            }

            return null;
        }

        /// <summary>
        /// 读取字典类型节点
        /// </summary>
        /// <param name="objCFHandle">CF句柄.</param>
        /// <param name="cfNodeName">节点名称.</param>
        /// <returns>节点值.</returns>
        private Dictionary<object, object> CFTryGetValue(IntPtr objCFHandle, IntPtr cfNodeName)
        {
            // Returns null when the value is missing or is not a CF dictionary, because of the
            // type check in ConvertDictionaryValue.
            return ControlInvoke(objCFHandle, cfNodeName, ConvertDictionaryValue) as Dictionary<object, object>;
        }

        /// <summary>
        /// 读取数组类型节点
        /// </summary>
        /// <param name="objCFHandle">CF句柄.</param>
        /// <param name="cfNodeName">节点名称.</param>
        /// <returns>节点值.</returns>
        private IList<object> CFTryGetArrayValue(IntPtr objCFHandle, IntPtr cfNodeName)
        {
            // The result is a List, so callers such as the Wi-Fi host editors can add and remove
            // entries.
            return ControlInvoke(objCFHandle, cfNodeName, ConvertArrayValue) as IList<object>;
        }

        /// <summary>
        /// 读取字符串类型节点
        /// </summary>
        /// <param name="objCFHandle">CF句柄.</param>
        /// <param name="cfNodeName">节点名称.</param>
        /// <returns>节点值.</returns>
        private string CFTryGetStringValue(IntPtr objCFHandle, IntPtr cfNodeName)
        {
            return ControlInvoke(objCFHandle, cfNodeName, ConvertStringValue) as string;
        }

        /// <summary>
        /// 读取布尔类型节点
        /// </summary>
        /// <param name="objCFHandle">CF句柄.</param>
        /// <param name="cfNodeName">节点名称.</param>
        /// <returns>节点值.</returns>
        private bool CFTryGetBooleanValue(IntPtr objCFHandle, IntPtr cfNodeName)
        {
            // A missing or non-boolean value gives false, which callers cannot tell apart from a
            // real false.
            bool bRet = false;
            object objReturn = ControlInvoke(objCFHandle, cfNodeName, ConvertBooleanValue);
            if (objReturn != null)
            {
                bRet = (bool)objReturn;
            }

            return bRet;
        }

        /// <summary>
        /// 读取数值类型节点
        /// </summary>
        /// <param name="objCFHandle">CF句柄.</param>
        /// <param name="cfNodeName">节点名称.</param>
        /// <returns>节点值.</returns>
        private long CFTryGetNumberValue(IntPtr objCFHandle, IntPtr cfNodeName)
        {
            long lRet = 0;
            object objReturn = ControlInvoke(objCFHandle, cfNodeName, ConvertNumberValue);
            if (objReturn != null)
            {
                // Unboxing needs the exact type, so a boxed int is unboxed as int and widened.
                // Every other type goes through the long unbox, which succeeds only for a boxed
                // long.
                System.Type type = objReturn.GetType();
                if (type == typeof(int))
                {
                    lRet = (int)objReturn;
                }
                else if (type == typeof(long))
                {
                    lRet = (long)objReturn;
                }
                else
                {
                    lRet = (long)objReturn;
                }
            }

            return lRet;
        }

        /// <summary>
        /// 检测节点是否存在
        /// </summary>
        /// <param name="dict">信息描述.</param>
        /// <returns>TRUE存在FALSE不存在.</returns>
        private bool CheckActivatedNode(Dictionary<object, object> dict)
        {
            // The flag counts as set only when the value is a boxed int equal to 1 or a boxed
            // true. Any other type gives false.
            if (dict.ContainsKey(CoreDeviceConstants.NP_LD_DOMAIN_behavior_restriction_value))
            {
                object obj = dict[CoreDeviceConstants.NP_LD_DOMAIN_behavior_restriction_value];
                System.Type type = obj.GetType();
                if (type == typeof(int))
                {
                    int iValue = (int)obj;
                    return iValue == 1;
                }

                if (type == typeof(bool))
                {
                    return (bool)obj;
                }
            }

            return false;
        }

        /// <summary>
        /// 检查并可重置设备域标志
        /// </summary>
        /// <param name="strDomain">设备域</param>
        /// <param name="bReset">是否重置标志</param>
        /// <returns>操作结果</returns>
        internal bool TrySetFlag(string strDomain, bool bReset)
        {
            // Reads the domain's dictionary from the lockdown cache. When bReset is set and the
            // flag is on, it writes the flag back as false and reads it again, so true means the
            // flag still reads set and false means it now reads unset. If the write fails, the
            // earlier true stands.
            lock (sessionLock)
            {
                bool bSucess = false;
                if (JailBreak_Chk() == 0)
                {
                    if (DeviceConnectSSLEx() == 0)
                    {
                        Dictionary<object, object> dict = CFTryGetValue(CFConverter.ToCFObject("com.apple.mobile.lockdown_cache"), CFConverter.ToCFObject(strDomain));
                        if (dict != null)
                        {
                            bSucess = CheckActivatedNode(dict);
                            if (bSucess)
                            {
                                if (bReset)
                                {
                                    dict[CoreDeviceConstants.NP_LD_DOMAIN_behavior_restriction_value] = false;
                                    // The whole dictionary is converted back to CF and written as
                                    // one value. This needs the session opened just above.
                                    if (CFSetValue("com.apple.mobile.lockdown_cache", strDomain, dict) == 0)
                                    {
                                        dict = CFTryGetValue(CFConverter.ToCFObject("com.apple.mobile.lockdown_cache"), CFConverter.ToCFObject(strDomain));
                                        if (dict != null)
                                        {
                                            bSucess = CheckActivatedNode(dict);
                                        }
                                    }
                                }
                            }

                            // The fallback runs only for the behaviour-restriction domain and only
                            // when a dictionary was read. For that domain, a non-empty wildcard
                            // service list also counts as set.
                            if (!bSucess && strDomain == CoreDeviceConstants.NP_LD_DOMAIN_behavior_restriction)
                            {
                                bSucess = CheckActivateNodeState(strDomain);
                            }
                        }

                        DisConectSSLToDevice();
                    }

                    HouseArrestDisconnected();
                }

                return bSucess;
            }
        }

        /// <summary>
        /// 读取节点是否存在
        /// </summary>
        /// <param name="strDomain">设备域</param>
        /// <returns>TRUE存在FALSE不存在</returns>
        private bool CheckActivateNodeState(string strDomain)
        {
            bool fIsActivate = false;
            // The caller must already have a connection and session open. The wildcard entry
            // counts only when it converts to a non-empty object[], and any other collection type
            // reads as false.
            Dictionary<object, object> dict = CFTryGetValue(CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_DOMAIN_restriction), CFConverter.ToCFObject(strDomain));
            if (dict != null && dict.ContainsKey(CoreDeviceConstants.NP_LD_DOMAIN_WildcardService))
            {
                object[] array = dict[CoreDeviceConstants.NP_LD_DOMAIN_WildcardService] as object[];
                if (array != null && array.Length > 0)
                {
                    fIsActivate = true;
                }
            }

            return fIsActivate;
        }

        /// <summary>
        /// 读取节点是否存在
        /// </summary>
        /// <param name="strDomain">设备域</param>
        /// <returns>TRUE存在FALSE不存在</returns>
        internal bool HasAppEntry(string strDomain)
        {
            bool fIsActivate = false;
            lock (sessionLock)
            {
                if (JailBreak_Chk() == 0)
                {
                    if (DeviceConnectSSLEx() == 0)
                    {
                        // Opens its own connection and session around CheckActivateNodeState and
                        // returns false when either fails.
                        fIsActivate = CheckActivateNodeState(strDomain);
                        DisConectSSLToDevice();
                    }

                    HouseArrestDisconnected();
                }
            }

            return fIsActivate;
        }

        /// <summary>
        /// 读取节点值
        /// </summary>
        /// <param name="strDomain">设备域</param>
        /// <param name="strNodeName">节点名称</param>
        /// <returns>节点值</returns>
        internal object QueryDeviceValue(string strDomain, string strNodeName)
        {
            object vReturn = null;

            lock (sessionLock)
            {
                if (JailBreak_Chk() == 0)
                {
                    if (DeviceConnectSSLEx() == 0)
                    {
                        // Empty strings become zero pointers, which ask for the default domain or,
                        // with a zero key, the domain's whole dictionary. ControlInvoke releases
                        // the strings it was given.
                        IntPtr cfNodeDomain = string.IsNullOrEmpty(strDomain) ? IntPtr.Zero : CFConverter.ToCFObject(strDomain);
                        IntPtr cfNodeName = string.IsNullOrEmpty(strNodeName) ? IntPtr.Zero : CFConverter.ToCFObject(strNodeName);

                        vReturn = ControlInvoke(cfNodeDomain, cfNodeName, ConvertAnyValue);

                        DisConectSSLToDevice();
                    }

                    HouseArrestDisconnected();
                }

                return vReturn;
            }
        }

        /// <summary>
        /// 获取磁盘使用情况
        /// </summary>
        /// <returns>磁盘使用情况</returns>
        public CoreDiskUsage GetCoreDiskUsage()
        {
            CoreDiskUsage coreDiskUsage = new CoreDiskUsage();
            lock (sessionLock)
            {
                // On any parse error, the fields read so far are kept, and the finally block still
                // closes the session and connection. A connection whose session did not start is
                // closed too.
                int connected = JailBreak_Chk();
                // A failed connect skips everything and returns zeros. A connect whose session
                // failed is closed in the else branch.
                if (connected == 0 && DeviceConnectSSLEx() == 0)
                {
                    IntPtr intPtr = IntPtr.Zero;
                    try
                    {
                        intPtr = MobileDeviceNative.AMDeviceCopyValue(m_iPhoneHandle, CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_DEVICE_DOMAIN), IntPtr.Zero);
                        if (intPtr != IntPtr.Zero)
                        {
                            Dictionary<object, object> diskDict = CFConverter.FromCFObject(intPtr) as Dictionary<object, object>;

                            if (diskDict != null)
                            {
                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_TotalDiskCapacity))
                                {
                                    // long.Parse on the value's text throws on any non-numeric
                                    // value, and the catch below then stops reading the remaining
                                    // keys.
                                    coreDiskUsage.TotalDiskCapacity = long.Parse(diskDict[CoreDeviceConstants.NP_LD_TotalDiskCapacity].ToString());
                                }

                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_TotalSystemAvailable))
                                {
                                    coreDiskUsage.TotalSystemAvailable = long.Parse(diskDict[CoreDeviceConstants.NP_LD_TotalSystemAvailable].ToString());
                                }

                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_TotalDataCapacity))
                                {
                                    coreDiskUsage.TotalDataCapacity = long.Parse(diskDict[CoreDeviceConstants.NP_LD_TotalDataCapacity].ToString());
                                }

                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_TotalDataAvailable))
                                {
                                    coreDiskUsage.TotalDataAvailable = long.Parse(diskDict[CoreDeviceConstants.NP_LD_TotalDataAvailable].ToString());
                                }

                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_AmountDataReserved))
                                {
                                    coreDiskUsage.AmountDataReserved = long.Parse(diskDict[CoreDeviceConstants.NP_LD_AmountDataReserved].ToString());
                                }

                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_MobileApplicationUsage))
                                {
                                    coreDiskUsage.MobileApplicationUsage = long.Parse(diskDict[CoreDeviceConstants.NP_LD_MobileApplicationUsage].ToString());
                                }

                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_TotalSystemCapacity))
                                {
                                    coreDiskUsage.TotalSystemCapacity = long.Parse(diskDict[CoreDeviceConstants.NP_LD_TotalSystemCapacity].ToString());
                                }

                                if (diskDict.ContainsKey(CoreDeviceConstants.NP_LD_AmountDataAvailable))
                                {
                                    coreDiskUsage.AmountDataAvailable = long.Parse(diskDict[CoreDeviceConstants.NP_LD_AmountDataAvailable].ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("GetCoreDiskUsage error, msg:" + ex.Message);
                    }
                    finally
                    {
                        DisConectSSLToDevice();
                        HouseArrestDisconnected();
                    }
                }
                else if (connected == 0)
                {
                    HouseArrestDisconnected();
                }
            }

            // Every field is 0 when its key was missing or the device could not be reached.
            return coreDiskUsage;
        }

        /// <summary>
        /// 文件大小统计
        /// </summary>
        /// <param name="assetInfo">信息描述.</param>
        /// <param name="strKey">关键字.</param>
        /// <returns>可数</returns>
        private long SumOfValue(Dictionary<object, object> assetInfo, string strKey)
        {
            long lRet = 0;
            // A missing key, a non-dictionary value or unparsable text all give 0.
            if (assetInfo.ContainsKey(strKey))
            {
                Dictionary<object, object> dict = assetInfo[strKey] as Dictionary<object, object>;
                if (dict != null && dict.ContainsKey("TotalDataCapacity"))
                {
                    long.TryParse(dict["TotalDataCapacity"].ToString(), out lRet);
                }
            }

            return lRet;
        }

        /// <summary>
        /// 文件统计
        /// </summary>
        /// <param name="strDirectory">文件目录.</param>
        /// <param name="strExtensionFilter">扩展过滤器.</param>
        /// <returns>文件大小.</returns>
        private long MyGetFileLength(string strDirectory, string strExtensionFilter)
        {
            long lRet = 0;
            // iPhoneCommonPath's folders ("Media/DCIM") are relative to the mobile home folder.
            if (!strDirectory.StartsWith("/"))
            {
                strDirectory = "/private/var/mobile/" + strDirectory;
            }

            try
            {
                // A folder that does not exist adds 0, so a missing media folder never raises an
                // error.
                if (!this.RootFileSystem.Exists(strDirectory))
                {
                    return lRet;
                }

                List<iPhoneFileInfo> fileInfos = this.RootFileSystem.GetFileInfos(strDirectory);
                if (fileInfos != null)
                {
                    foreach (iPhoneFileInfo fileInfo in fileInfos)
                    {
                        if (fileInfo.IsDirectory)
                        {
                            // Subfolders are walked with the same filter. Each recursive call has
                            // its own try, so one failing subfolder loses only its own share.
                            lRet += MyGetFileLength(fileInfo.Path, strExtensionFilter);
                        }
                        else if (string.IsNullOrEmpty(strExtensionFilter) || fileInfo.Name.ToLower().EndsWith(strExtensionFilter.ToLower()))
                        {
                            // Each matching file is rounded up to whole 4096-byte blocks. For
                            // example, 5000 bytes pads by 4096 - 904 = 3192 to 8192, and 8192
                            // bytes gives a raw padding of 4096, which the next line resets to 0.
                            long blockPadding = (4096 - (fileInfo.Size % 4096));
                            blockPadding = (blockPadding == 4096) ? 0 : blockPadding;
                            lRet = lRet + fileInfo.Size + blockPadding;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the sum built so far in this folder is returned.
                Console.WriteLine("MyGetFileLength error, msg:" + ex.Message);
            }

            return lRet;
        }

        /// <summary>
        /// 文件或文件夹大小统计
        /// </summary>
        /// <param name="strDirectory">目录.</param>
        /// <returns>可数.</returns>
        private long FileOrFolderSize(string strDirectory)
        {
            // A null filter makes MyGetFileLength count every file.
            return MyGetFileLength(strDirectory, null);
        }

        #endregion

        #region 连接与断开连接设备

        /// <summary>
        /// 释放设备句柄
        /// </summary>
        public override void Dispose()
        {
            // Releases the retain taken in the constructor and zeroes the handle. It does not call
            // DisconnectFromPhone, so services must be closed before this.
            MobileDeviceNative.AMDeviceRelease(m_iPhoneHandle);
            m_iPhoneHandle = IntPtr.Zero;
        }

        /// <summary>
        /// 设备是否设置了锁屏密码
        /// </summary>
        /// <returns>TRUE已设置FALSE未设置</returns>
        public bool IsLockedWithPassword()
        {
            // Only a boxed true gives true. A failed query, a missing key or a non-boolean value
            // all give false.
            return QueryDeviceValue("", CoreDeviceConstants.NP_LD_PASSWORD_PROTECTED_KEY) as bool? == true;
        }

        /// <summary>
        /// 连接设备并初始化
        /// </summary>
        /// <returns>TRUE连接成功FALSE连接失败</returns>
        public override bool ConnectToPhone()
        {
            // Sequence: connect, read the identifier and mode, stop for restore mode, pair when
            // needed, open the file systems, decide the jailbreak flag, then read the identity.
            // The result only says the device was paired; callers must check IsInitSuccess to
            // learn whether the file systems opened.
            IsInitSuccess = false;
            int iRet = JailBreak_Chk();
            // LastErrorStr is set before the result is checked. Later failures overwrite it, and a
            // success leaves the text written here.
            LastErrorStr = "connect device fail, ret:" + iRet.ToString();
            if (iRet != 0 && iRet != m_nRestoreModeErrorCode)
            {
                return false;
            }

            // The identifier and mode are read before the restore-mode exit, so a restore-mode
            // device still reports its UUID.
            m_UUID = (string)CFConverter.FromCFObject(MobileDeviceNative.AMDeviceCopyDeviceIdentifier(m_iPhoneHandle));
            if (DeviceManager.Instance.ITunesType == iTunesVersionType.iTunes112 && MobileDeviceNative.IsLibraryAvailable())
            {
                // Interface type 2 is taken as Wi-Fi and any other value as USB.
                m_iPhoneConnectMode = MobileDeviceNative.AMDeviceGetInterfaceType(m_iPhoneHandle) == 2 ? ConnectMode.WIFI : ConnectMode.USB;
            }

            if (iRet == m_nRestoreModeErrorCode)
            {
                IsInRestoreMode = true;
                return false;
            }

            if (m_iPhoneConnectMode == ConnectMode.USB)
            {
                // The name is read only over USB, with no session open. CheckIdentifyInfo later
                // fills it again from the full dictionary.
                m_DeviceName = CFTryGetStringValue(IntPtr.Zero, CFConverter.ToCFObject(CoreDeviceConstants.NP_USERINTERFACE_DEVICE_NAME));
            }

            if (!IsLockedWithPasswordChk())
            {
                int iPairRet = PairDevice();
                // For this pairing result, a readable version of 7.0 or later means the device is
                // waiting for trust, and an older one is treated as password-protected.
                // System.Version needs at least two parts, so a bare "7" throws, is ignored, and
                // the device counts as password-protected.
                if (iPairRet == -402653158)
                {
                    string strVersion = CFTryGetStringValue(IntPtr.Zero, CFConverter.ToCFObject(CoreDeviceConstants.NP_LD_DEVICE_PRODUCT_VERSION_KEY));
                    try
                    {
                        if (!string.IsNullOrEmpty(strVersion))
                        {
                            System.Version version = new System.Version(strVersion);
                            if (version.Major >= 7)
                            {
                                ConnectNeedTrust = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    m_bPasswordProtected = !ConnectNeedTrust;
                    HouseArrestDisconnected();
                    return false;
                }

                if (iPairRet != 0)
                {
                    HouseArrestDisconnected();
                    LastErrorStr = "pair device fail, ret:" + iPairRet.ToString();
                    return false;
                }
            }

            m_bIsConnected = true;
            m_bPasswordProtected = false;
            // The native connection is closed before the file systems connect. The identity read
            // at the end opens its own.
            HouseArrestDisconnected();
            bool fMediaConnected = ((FileSystemBase)this.MediaFileSystem).Connect();
            bool fRootConnected = ((FileSystemBase)this.RootFileSystem).Connect();
            Dictionary<object, object> systemApps = this.InstallationProxyCore.GetInstalledAppAllInfos(ApplicationType.System);
            // The root connect result is overwritten. Jailbreak is decided by whether any
            // installed system app's key contains "activationrecord".
            fRootConnected = systemApps.Any(IsActivationRecordEntry);
            m_bJailBreak = fRootConnected;
            if (!fRootConnected)
            {
                // When the device is not jailbroken, the root file system reuses the media
                // session, so root-path calls go through the media connection.
                m_Root.SetSessionHandle(m_Media.GetSessionHandle());
                m_Root.IsConnected = true;
            }

            // Initialization fails only when the media connect failed and the jailbreak test also
            // failed. Even then CheckIdentifyInfo runs and the method returns true.
            if (!fMediaConnected && !fRootConnected)
            {
                DisconnectFromPhone();
                LastErrorStr = "device file system connect fail";
                IsInitSuccess = false;
            }
            else
            {
                IsInitSuccess = true;
            }

            CheckIdentifyInfo();
            return true;
        }

        /// <summary>
        /// 断开设备连接并释放服务
        /// </summary>
        public override void DisconnectFromPhone()
        {
            m_bIsConnected = false;
            // The timer is stopped and cleared only while enabled. A timer that stopped itself
            // after a detection stays referenced.
            if (m_lDetectTimerStart != null && m_lDetectTimerStart.Enabled)
            {
                m_lDetectTimerStart.Stop();
                m_lDetectTimerStart = null;
            }

            if (m_Media != null)
            {
                // Media and root are cleared without disposal. Install proxy and backup client are
                // disposed, and the springboard's service connection is closed.
                m_Media = null;
            }

            if (m_Root != null)
            {
                m_Root = null;
            }

            if (m_springboard != null)
            {
                m_springboard.CloseServiceConnection();
                m_springboard = null;
            }

            if (m_installproxy != null)
            {
                m_installproxy.Dispose();
                m_installproxy = null;
            }

            if (m_BackupClient != null)
            {
                m_BackupClient.Dispose();
                m_BackupClient = null;
            }
        }

        /// <summary>
        /// 启动设备服务
        /// </summary>
        /// <param name="service">服务名称</param>
        /// <param name="ServiceSocket">服务套接字</param>
        /// <returns>操作结果码</returns>
        public override int StartAppleService(string service, ref IntPtr ServiceSocket)
        {
            // The secure connection object is discarded, so this overload returns only the socket.
            IntPtr serviceConnection = IntPtr.Zero;
            return StartServiceSocket(service, ref ServiceSocket, ref serviceConnection);
        }

        /// <summary>
        /// 启动设备服务并返回套接字
        /// </summary>
        /// <param name="strService">服务名称</param>
        /// <param name="socket">服务套接字</param>
        /// <param name="serviceConnection">安全服务连接</param>
        /// <returns>操作结果码</returns>
        internal int StartServiceSocket(string strService, ref IntPtr socket, ref IntPtr serviceConnection)
        {
            lock (sessionLock)
            {
                // The session is stopped and the connection closed before returning, while the
                // service socket itself stays open. The caller closes it with ReleaseSocket.
                int iRet = -402653183;
                iRet = JailBreak_Chk();
                if (iRet != 0)
                {
                    return iRet;
                }

                iRet = DeviceConnectSSLEx();
                if (iRet != 0)
                {
                    HouseArrestDisconnected();
                    return iRet;
                }

                try
                {
                    // USB uses the plain start. Every other mode uses the secure start, and the
                    // socket is taken from the secure connection only when that start returns 0.
                    if (this.ConnectMode == ConnectMode.USB)
                    {
                        iRet = MobileDeviceNative.AMDeviceStartService(m_iPhoneHandle, CFConverter.ToCFObject(strService), ref socket, IntPtr.Zero);
                    }
                    else
                    {
                        iRet = MobileDeviceNative.AMDeviceSecureStartService(m_iPhoneHandle, CFConverter.ToCFObject(strService), IntPtr.Zero, ref serviceConnection);
                        if (iRet == 0)
                        {
                            socket = MobileDeviceNative.AMDServiceConnectionGetSocket(serviceConnection);
                        }
                    }
                }
                catch (Exception)
                {
                }

                DisConectSSLToDevice();
                HouseArrestDisconnected();
                return iRet;
            }
        }

        /// <summary>
        /// 关闭服务套接字
        /// </summary>
        /// <param name="socket">服务套接字</param>
        internal void ReleaseSocket(ref IntPtr socket)
        {
            if (socket != IntPtr.Zero)
            {
                // Sets the caller's variable to zero after closing, so a second call with the same
                // variable does nothing.
                MobileDeviceNative.Closesocket(socket);
                socket = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 进入恢复模式
        /// </summary>
        /// <returns>TRUE进入成功FALSE进入失败</returns>
        public bool EnterRecoveryMode()
        {
            if (!IsConnected)
            {
                // Throws unless ConnectToPhone succeeded. It does not hold sessionLock across the
                // whole sequence.
                throw new Exception("设备未连接！");
            }

            int iRet = JailBreak_Chk();
            if (iRet == 0)
            {
                iRet = DeviceConnectSSLEx();
                if (iRet == 0)
                {
                    iRet = MobileDeviceNative.AMDeviceEnterRecovery(GetNativeHandle());
                    // Over Wi-Fi this one result code counts as success.
                    if (m_iPhoneConnectMode == ConnectMode.WIFI && iRet == -402653165)
                    {
                        iRet = 0;
                    }

                    DisConectSSLToDevice();
                }

                HouseArrestDisconnected();
            }

            Trace.WriteLineIf(iRet != 0, string.Format("enter recovery mode fail,error:{0}.", MobileDeviceNative.GetErrorText(iRet)));
            return iRet == 0;
        }

        /// <summary>
        /// 修改设备名称.
        /// </summary>
        /// <param name="name">指定设备名称.</param>
        /// <returns>TRUE修改成功FALSE修改失败.</returns>
        public bool SetDeviceName(string name)
        {
            lock (sessionLock)
            {
                int iRet = JailBreak_Chk();
                if (iRet == 0)
                {
                    iRet = DeviceConnectSSLEx();
                    if (iRet == 0)
                    {
                        // An empty domain maps to a zero pointer, which writes the name into the
                        // default domain. The local name is updated only when the write returns 0.
                        iRet = CFSetValue(string.Empty, CoreDeviceConstants.NP_USERINTERFACE_DEVICE_NAME, name);
                        if (iRet == 0)
                        {
                            m_DeviceName = name;
                        }

                        DisConectSSLToDevice();
                    }

                    HouseArrestDisconnected();
                }

                return iRet == 0;
            }
        }

        /// <summary>
        /// 设置节点值
        /// </summary>
        /// <param name="strDomain">设备域.</param>
        /// <param name="strNodeName">节点名称.</param>
        /// <param name="objNodeValue">节点值.</param>
        /// <returns>操作结果码.</returns>
        private int CFSetValue(string strDomain, string strNodeName, object objNodeValue)
        {
            // Empty strings become zero pointers. All three CF objects are created here and
            // released after the write, and the caller must already hold an open session.
            IntPtr cfNodeDomain = IntPtr.Zero;
            IntPtr cfNodeName = IntPtr.Zero;
            if (!string.IsNullOrEmpty(strDomain))
            {
                cfNodeDomain = CFConverter.ToCFObject(strDomain);
            }

            if (!string.IsNullOrEmpty(strNodeName))
            {
                cfNodeName = CFConverter.ToCFObject(strNodeName);
            }

            IntPtr cfObject = CFConverter.ToCFObject(objNodeValue);
            int iRet = MobileDeviceNative.AMDeviceSetValue(m_iPhoneHandle, cfNodeDomain, cfNodeName, cfObject);
            if (cfNodeDomain != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfNodeDomain);
            }

            if (cfNodeName != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfNodeName);
            }

            if (cfObject != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(cfObject);
            }

            return iRet;
        }

        #endregion

        #region 同步与安装

        private object m_objMutexMobileSync = new object();

        /// <summary>
        /// Non-null while a sync is open. It also acts as the guard that blocks a second StartSync.
        /// </summary>
        private DeviceFileStream m_objSyncObject = null;

        /// <summary>
        /// 开始同步（仅低版本设备）
        /// </summary>
        /// <returns>是否成功</returns>
        public bool StartSync()
        {
            // Only versions below "5.0" use this sync path, and newer ones return false at once.
            if (VersionNumber >= 5000)
            {
                return false;
            }

            lock (m_objMutexMobileSync)
            {
                if (m_objSyncObject != null)
                {
                    return false;
                }

                // If the first payload cannot be sent, nothing is opened and false is returned
                // through the null check at the end.
                if (this.NotificationProxyCore.SendPayload(iTunesVersionConstants.iTunesAppNameLatest))
                {
                    try
                    {
                        // Opens a write stream on the media file system and waits for it to become
                        // ready. On any failure the stream is closed, the field cleared and the
                        // stop message sent, so the device is not left in the sync state.
                        m_objSyncObject = DeviceFileStream.OpenWrite(this.MediaFileSystem, iTunesVersionConstants.iTunesMobileSyncDeviceClass);
                        if (m_objSyncObject != null)
                        {
                            if (!this.NotificationProxyCore.SendPayload(iTunesVersionConstants.iTunesAppNameDevice) || !m_objSyncObject.WaitUntilReady())
                            {
                                m_objSyncObject.Close();
                                m_objSyncObject = null;

                                this.NotificationProxyCore.SendPayload(iTunesVersionConstants.iTunesSyncStopMessage);
                                return false;
                            }

                            this.NotificationProxyCore.SendPayload(iTunesVersionConstants.iTunesSyncStartMessage);
                        }
                    }
                    catch (Exception)
                    {
                        this.NotificationProxyCore.SendPayload(iTunesVersionConstants.iTunesSyncStopMessage);
                        return false;
                    }
                }

                return m_objSyncObject != null;
            }
        }

        /// <summary>
        /// 停止同步（仅低版本设备）
        /// </summary>
        public void StopSync()
        {
            if (VersionNumber < 5000)
            {
                lock (m_objMutexMobileSync)
                {
                    if (m_objSyncObject != null)
                    {
                        // Closes the stream, clears the field and then sends the stop message, in
                        // that order.
                        m_objSyncObject.IsHealthy();
                        m_objSyncObject.Close();
                        m_objSyncObject = null;
                        this.NotificationProxyCore.SendPayload(iTunesVersionConstants.iTunesSyncStopMessage);
                    }
                }
            }
        }

        /// <summary>
        ///  给当前设备安装应用程序.
        /// </summary>
        /// <param name="ipaPath">应用路径</param>
        /// <param name="AppCallBack">回调委托进度.</param>
        /// <param name="errorMsg">输出详细报错原因.</param>
        /// <returns>安装结果成功为0</returns>
        [Obsolete("Reserved for compatibilities,please use InstallationProxyClient.InstallIPA function")]
        public int InstallApplication(string ipaPath, StoryRuningProgressHandler AppCallBack, out string errorMsg)
        {
            // Starts at -1 so that a connection mode other than USB or Wi-Fi returns -1 together
            // with its message.
            int iOP = -1;

            try
            {
                if (this.ConnectMode != ConnectMode.USB && this.ConnectMode != ConnectMode.WIFI)
                {
                    //当前不是USB和WIFI连接模式
                    errorMsg = "当前不是USB和WIFI连接模式";
                    return iOP;
                }

                // Only a negative check result stops here. A positive one, such as 1 for a package
                // without a readable plist, continues into the install.
                iOP = CheckInstallPackage(ipaPath, out errorMsg);
                if (iOP < 0)
                {
                    return iOP;
                }

                FileInfo file = new System.IO.FileInfo(ipaPath);

                bool havUnzipInstallError = false;
                bool havLimited = false;
                bool haveCopyright = false;
                // 10485760 bytes is 10 MiB. Small packages on device types that match none of the
                // listed prefixes go through zip mode; all others go through the
                // unzipped-directory path.
                if (file.Length < 10485760 && !DeviceType.StartsWith(iPhoneMachineType.iPhone, StringComparison.OrdinalIgnoreCase) && !DeviceType.StartsWith(iPhoneMachineType.iPad, StringComparison.OrdinalIgnoreCase)
                    && !DeviceType.StartsWith(iPhoneMachineType.iPod, StringComparison.OrdinalIgnoreCase) && !DeviceType.StartsWith(iPhoneMachineType.iPad, StringComparison.OrdinalIgnoreCase) && !DeviceType.StartsWith(iPhoneMachineType.iPTV, StringComparison.OrdinalIgnoreCase))
                {
                    iOP = InstallAppInZipMode(ipaPath, false, AppCallBack, out errorMsg);
                }
                else
                {
                    havLimited = IPAPackageHelper.HasPayloadDirectory(ipaPath);
                    iOP = InstallAppInUnzipMode(ipaPath, false, AppCallBack, out errorMsg);
                    // Marks that the unzipped path ran, which is what the verification-failure
                    // branch below checks.
                    havUnzipInstallError = true;
                }

                if (iOP != 0)
                {
                    IPAOperationErrorType eInstallErr = (IPAOperationErrorType)iOP;
                    if (havUnzipInstallError && eInstallErr == IPAOperationErrorType.ApplicationVerificationFailed)
                    {
                        if (IPAPackageHelper.CheckPackageCopyRight(ipaPath))
                        {
                            iOP = InstallAppInZipMode(ipaPath, false, AppCallBack, out errorMsg);
                        }

                        return iOP;
                    }

                    // Codes 1, 3, 5 and 6 get fixed messages and return without a retry. The
                    // native codes checked next do the same.
                    switch (iOP)
                    {
                        case 1:
                            errorMsg = "获取压缩文件列表过程中遇到未知错误(错误码-9)";
                            return iOP;

                        case 3:
                            errorMsg = "打开ipa文件错误，该文件可能已损坏(错误码-11)";
                            return iOP;

                        case 5:
                            errorMsg = "磁盘空间不足安装失败！";
                            return iOP;

                        case 6:
                            errorMsg = "操作超过单个程序最大限度！";
                            return iOP;
                    }

                    if (iOP == -402620415)
                    {
                        errorMsg = "您要安装的应用程序在一小时内被导出64次以上，请一小时后尝试安装";
                        return iOP;
                    }

                    if (iOP == -402620395)
                    {
                        errorMsg = "您已经在安装一款应用，请安装完成后再试.";
                        return iOP;
                    }

                    if (iOP == -402620393)
                    {
                        errorMsg = "手机系统平台只支持64bit程序,请使用兼容64bit的应用.";
                        return iOP;
                    }

                    if (iOP == -402620391)
                    {
                        errorMsg = "当前程序文件数量太多,请使用压缩包压缩成iPA程序后再安装。";
                        return iOP;
                    }

                    // For any other failure a second install is tried. havLimited is set only on
                    // the unzipped path, so a failed zip-mode install retries through the system
                    // transfer interface.
                    if (haveCopyright)
                    {
                        iOP = InstallAppInUnzipMode(ipaPath, false, AppCallBack, out errorMsg);
                    }
                    else if (!havLimited)
                    {
                        iOP = InstallAppInUnzipModeWithiTunesInterface(ipaPath, false, AppCallBack, out errorMsg);
                    }
                    else
                    {
                        iOP = InstallAppInZipMode(ipaPath, false, AppCallBack, out errorMsg);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception falls back to a zip-mode install without the package check, and
                // that call's result and message are returned.
                int objRet = InstallAppInZipMode(ipaPath, false, AppCallBack, out errorMsg);
                return objRet;
            }

            return iOP;
        }

        /// <summary>
        ///  安装包检测操作
        /// </summary>
        /// <param name="strPath">应用路径.</param>
        /// <param name="strErrorMsg">输出错误串.</param>
        /// <returns>操作结果</returns>
        private int CheckInstallPackage(string strPath, out string strErrorMsg)
        {
            strErrorMsg = string.Empty;
            // Returns 1 when the archive has no readable plist. Otherwise the installation proxy's
            // compatibility result is returned, which callers treat as fatal only when negative.
            IPAInfo info = IPAPackageHelper.ReadPlistFromArchive(strPath);
            if (info.PlistInfo == null)
            {
                return 1;
            }

            return this.InstallationProxyCore.CheckIpaCompatibility(info.PlistInfo, out strErrorMsg);
        }

        /// <summary>
        ///  给当前设备安装应用程序.以压缩包方式传输.
        /// </summary>
        /// <param name="strPath">应用软件全路径</param>
        /// <param name="appCallBack">安装进度回调事件</param>
        /// <param name="errorMsg">error message</param>
        /// <returns>安装结果成功为0</returns>
        public int InstallAppInZipMode(string strPath, StoryRuningProgressHandler appCallBack, out string errorMsg)
        {
            // The public overloads always run the package check first.
            return InstallAppInZipMode(strPath, true, appCallBack, out errorMsg);
        }

        /// <summary>
        ///  给当前设备安装应用程序.以压缩包方式传输.
        /// </summary>
        /// <param name="strPath">应用软件全路径</param>
        /// <param name="isCheck">是否进行安装校验</param>
        /// <param name="appCallBack">安装进度回调事件</param>
        /// <param name="errorMsg">error message</param>
        /// <returns>安装结果成功为0</returns>
        public int InstallAppInZipMode(string strPath, bool isCheck, StoryRuningProgressHandler appCallBack, out string errorMsg)
        {
            // The out parameter is assigned first, so every early return has a defined message.
            errorMsg = string.Empty;
            int iOP = 0;
            if (isCheck)
            {
                iOP = CheckInstallPackage(strPath, out errorMsg);
                if (iOP < 0)
                {
                    return iOP;
                }
            }

            // Resets the shared progress state for this call. Progress then goes 1, 3, 4 and 5,
            // the copy maps into 6 to 66, then 67 and 68, the install maps into 69 to 95, and the
            // last step reports 100.
            m_pOpsCallback = appCallBack;
            m_iMaxStep = 5;
            result = 0;
            if (m_pOpsCallback != null)
            {
                m_ProgressArgs = new StoryRuningProgressEventArgs();
                m_ProgressArgs.CompleteSize = 1;
                m_ProgressArgs.TotalSize = 100;
                appCallBack(this, m_ProgressArgs);

                System.IO.FileInfo file = new System.IO.FileInfo(strPath);
                long lFileSize = file.Length;

                // Computed only when a callback is given. For a 30 MiB file, 30720 KiB gives a
                // step count of 30725 and a wait divisor of 6.
                m_iMaxStep = (int)(5 + (lFileSize / 1024));
                iMAXLoopWaitTime = (int)(lFileSize / 1024 / maxLockDownTryTimes);
                m_ProgressArgs.CompleteSize = 3;

                appCallBack(this, m_ProgressArgs);
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 4;
                appCallBack(this, m_ProgressArgs);
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 5;
                appCallBack(this, m_ProgressArgs);
                m_childProgress = new InatallCallBackClass(appCallBack, 6, 66, 100, string.Empty);
            }

            //开始传输ipa包
            ((FileSystemBase)MediaFileSystem).Reconnect();
            // The package is stored under a random folder-based name with the ipa extension inside
            // the fixed staging folder. The staging folder is created when missing.
            string strPathIphoneName = IPAPackageHelper.GenerateRandomFolderName() + iPhoneExtensionName.ipa;
            const string strDirectory = "com.apple.nptest.follow.osvicnaksndwoad/";
            string strInstallFolder = strDirectory + strPathIphoneName;
            List<string> listPlugInValue = null;
            if (!MediaFileSystem.Exists(strDirectory))
            {
                MediaFileSystem.CreateDirectory(strDirectory);
            }

            // The copy reports through OnDataTransfer into the 6 to 66 window. On failure the
            // partial file is deleted and -1 is returned.
            if (!MediaFileSystem.CopyToPhone(strPath, strInstallFolder, new DataTransferDelegate(OnDataTransfer), null, ref listPlugInValue))
            {
                errorMsg = "ipa包传输失败.";
                MediaFileSystem.DeleteFile(strInstallFolder);
                return -1;
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 67;
                appCallBack(this, m_ProgressArgs);
            }

            // iOP is still 0 unless the check returned a positive value. In that case the copied
            // package is not installed, stays on the device, and the check result is returned.
            if (iOP == 0)
            {
                if (m_pOpsCallback != null)
                {
                    m_childProgress = new InatallCallBackClass(appCallBack, 69, 95, 100, string.Empty);
                    m_ProgressArgs.CompleteSize = 68;
                    appCallBack(this, m_ProgressArgs);
                }

                iOP = InstallApp(strInstallFolder, strPath, null, appCallBack, out errorMsg);
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 100;
                appCallBack(this, m_ProgressArgs);
            }

            return iOP;
        }

        /// <summary>
        /// 安装应用
        /// </summary>
        /// <param name="strPackagePath">设备上的安装包路径</param>
        /// <param name="strLocalIPAPath">本地Ipa路径</param>
        /// <param name="objectOptionsDic">安装包条目信息</param>
        /// <param name="resUploadCallback">安装进度回调委托</param>
        /// <param name="strOutErrorMsg">输出信息.</param>
        /// <returns>操作成功为0</returns>
        private int InstallApp(string strPackagePath, string strLocalIPAPath, ZipEntryItem objectOptionsDic, StoryRuningProgressHandler resUploadCallback, out string strOutErrorMsg)
        {
            strOutErrorMsg = string.Empty;
            // The handler is attached only for this install, and the finally block detaches it
            // even if InstallPackage throws. Otherwise later installs would also update this
            // call's progress.
            this.InstallationProxyCore.AppOperationProgress += OnAppOperationProgress;

            bool fRet = false;
            try
            {
                fRet = this.InstallationProxyCore.InstallPackage(strPackagePath, null, out strOutErrorMsg);
                Console.WriteLine("AppOperationComplete: " + strOutErrorMsg);
            }
            finally
            {
                this.InstallationProxyCore.AppOperationProgress -= OnAppOperationProgress;
            }

            // Stays UnknowError unless the install succeeds or the error text names an
            // IPAOperationErrorType member.
            IPAOperationErrorType ret = IPAOperationErrorType.UnknowError;
            if (fRet)
            {
                ret = IPAOperationErrorType.None;
                if (objectOptionsDic == null)
                {
                    objectOptionsDic = IPAPackageHelper.ReadPackageInfo(strLocalIPAPath);
                }

                // When the package entry is marked as checked, a follow-up step runs through
                // IPAPackageHelper with the same progress objects.
                if (objectOptionsDic.GetIsChecked())
                {
                    IPAPackageHelper.InstallPackageWithProgress(strLocalIPAPath, objectOptionsDic, this, resUploadCallback, m_ProgressArgs);
                }
            }
            else
            {
                ((FileSystemBase)MediaFileSystem).Reconnect();
                // The media file system is reconnected before the error is parsed. The text is
                // matched to an enum name ignoring case, and a text that matches no name leaves
                // UnknowError.
                if (!string.IsNullOrEmpty(strOutErrorMsg))
                {
                    try
                    {
                        ret = (IPAOperationErrorType)System.Enum.Parse(typeof(IPAOperationErrorType), strOutErrorMsg, true);
                        Console.WriteLine(ret);
                        Console.WriteLine("AppOperationComplete: " + strOutErrorMsg);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }

            // This runs on success too, so a successful install with no message returns with the
            // placeholder text in strOutErrorMsg.
            if (string.IsNullOrEmpty(strOutErrorMsg))
            {
                strOutErrorMsg = "无法解析错误详情！";
            }

            return (int)ret;
        }

        /// <summary>
        /// 给当前设备安装应用程序.以解压后目录方式传输.
        /// </summary>
        /// <param name="strPath">应用软件全路径</param>
        /// <param name="AppCallBack">安装进度回调事件</param>
        /// <param name="errorMsg">error message</param>
        /// <returns>安装结果成功为0</returns>
        public int InstallAppInUnzipMode(string strPath, StoryRuningProgressHandler AppCallBack, out string errorMsg)
        {
            return InstallAppInUnzipMode(strPath, true, AppCallBack, out errorMsg);
        }

        /// <summary>
        /// 给当前设备安装应用程序.以解压后目录方式传输.
        /// </summary>
        /// <param name="strPath">应用软件全路径</param>
        /// <param name="isCheck">是否检测包</param>
        /// <param name="AppCallBack">安装进度回调事件</param>
        /// <param name="errorMsg">error message</param>
        /// <returns>安装结果成功为0</returns>
        public int InstallAppInUnzipMode(string strPath, bool isCheck, StoryRuningProgressHandler AppCallBack, out string errorMsg)
        {
            errorMsg = string.Empty;
            if (isCheck)
            {
                int iOP = CheckInstallPackage(strPath, out errorMsg);
                if (iOP < 0)
                {
                    return iOP;
                }
            }

            // Progress goes 1, 3 and 4, the transfer maps into 5 to 56, then 57 and 58, the
            // install maps into 59 up to iEndPos, and the last step reports 100.
            m_pOpsCallback = AppCallBack;
            m_iMaxStep = 5;
            result = 0;

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs = new StoryRuningProgressEventArgs();
                m_ProgressArgs.CompleteSize = 1;
                m_ProgressArgs.TotalSize = 100;
                AppCallBack(this, m_ProgressArgs);

                System.IO.FileInfo file = new System.IO.FileInfo(strPath);
                long lFileSize = file.Length;

                m_iMaxStep = (int)(5 + (lFileSize / 1024));
                iMAXLoopWaitTime = (int)(lFileSize / 1024 / maxLockDownTryTimes);
                m_ProgressArgs.CompleteSize = 3;
                AppCallBack(this, m_ProgressArgs);
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 4;
                AppCallBack(this, m_ProgressArgs);
                m_childProgress = new InatallCallBackClass(AppCallBack, 5, 56, 100, string.Empty);
            }

            string strDestPath = string.Empty;

            //以下开始传输文件到设备
            ((FileSystemBase)MediaFileSystem).Reconnect();
            ZipEntryItem objectOptionsDic = null;
            // The transfer returns the package entry details and the device folder it wrote. On
            // failure that folder is deleted and -1 is returned.
            if (!IPAPackageHelper.TransferPackageToDevice(strPath, this, AppCallBack, m_ProgressArgs, null, out objectOptionsDic, out strDestPath))
            {
                this.MediaFileSystem.DeleteDirectory(strDestPath, true);
                errorMsg = "ipa包传输失败.";
                return -1;
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 57;
                AppCallBack(this, m_ProgressArgs);
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 58;
                AppCallBack(this, m_ProgressArgs);
                int iEndPos = 82;

                if (objectOptionsDic.GetEndTime() > 1.0 && objectOptionsDic.GetStartTime() > 1.0)
                {
                    // When both recorded times exceed 1.0, the install window ends at round(start
                    // / (start + end) * 54 + 60). For example, start 2 and end 2 give 27 + 60 =
                    // 87; otherwise the end stays at 82.
                    iEndPos = (int)Math.Round((objectOptionsDic.GetStartTime() / (objectOptionsDic.GetStartTime() + objectOptionsDic.GetEndTime())) * 54 + 58 + 2);
                }

                m_childProgress = new InatallCallBackClass(AppCallBack, 59, iEndPos, 100, string.Empty);
            }

            int iResult = InstallApp(strDestPath, strPath, objectOptionsDic, AppCallBack, out errorMsg);
            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 100;
                AppCallBack(this, m_ProgressArgs);
            }

            // The uploaded folder is deleted only when the install failed. A successful install
            // leaves it in place.
            if (iResult != 0)
            {
                this.MediaFileSystem.DeleteDirectory(strDestPath, true);
            }

            return iResult;
        }

        /// <summary>
        /// 给当前设备安装应用程序.通过系统传输接口传输.
        /// </summary>
        /// <param name="strPath">应用软件全路径</param>
        /// <param name="AppCallBack">安装进度回调事件</param>
        /// <param name="errorMsg">error message</param>
        /// <returns>安装结果成功为0</returns>
        public int InstallAppInUnzipModeWithiTunesInterface(string strPath, StoryRuningProgressHandler AppCallBack, out string errorMsg)
        {
            return InstallAppInUnzipModeWithiTunesInterface(strPath, true, AppCallBack, out errorMsg);
        }

        /// <summary>
        /// 给当前设备安装应用程序.通过系统传输接口传输.
        /// </summary>
        /// <param name="strPath">应用软件全路径</param>
        /// <param name="havCheck">是否检测包</param>
        /// <param name="AppCallBack">安装进度回调事件</param>
        /// <param name="errorMsg">error message</param>
        /// <returns>安装结果成功为0</returns>
        public int InstallAppInUnzipModeWithiTunesInterface(string strPath, bool havCheck, StoryRuningProgressHandler AppCallBack, out string errorMsg)
        {
            errorMsg = string.Empty;
            if (havCheck)
            {
                int iOP = CheckInstallPackage(strPath, out errorMsg);
                if (iOP < 0)
                {
                    return iOP;
                }
            }

            m_pOpsCallback = AppCallBack;
            m_iMaxStep = 5;
            result = 0;
            if (m_pOpsCallback != null)
            {
                m_ProgressArgs = new StoryRuningProgressEventArgs();
                m_ProgressArgs.CompleteSize = 1;
                m_ProgressArgs.TotalSize = 100;
                AppCallBack(this, m_ProgressArgs);
                System.IO.FileInfo file = new System.IO.FileInfo(strPath);
                long lFileSize = file.Length;

                m_iMaxStep = (int)(5 + (lFileSize / 1024));
                iMAXLoopWaitTime = (int)(lFileSize / 1024 / maxLockDownTryTimes);
                m_ProgressArgs.CompleteSize = 3;
                AppCallBack(this, m_ProgressArgs);
            }

            if (m_pOpsCallback != null)
            {
                m_ProgressArgs.CompleteSize = 4;
                AppCallBack(this, m_ProgressArgs);
                // Progress goes 1, 3 and 4, the native transfer maps into 5 to 90, and the install
                // maps into 90 to 100.
                m_childProgress = new InatallCallBackClass(AppCallBack, 5, 90, 100, string.Empty);
            }

            ApplicationOptions opHandler = new ApplicationOptions(OnTransferCallback);

            ((FileSystemBase)MediaFileSystem).Reconnect();

            //开始安装
            IntPtr pathIntPtr = CFConverter.ToCFUrl(strPath);
            // The transfer takes the media session handle, the device handle and a CF URL of the
            // local file. The URL is released right after the call.
            int iReturn = MobileDeviceNative.AMDeviceSecureTransferPath(
                                                                AFCHandle,
                                                                m_iPhoneHandle,
                                                                pathIntPtr,
                                                                IntPtr.Zero,
                                                                opHandler,
                                                                IntPtr.Zero);

            if (pathIntPtr != IntPtr.Zero)
            {
                CoreFoundationNativeMethods.Release(pathIntPtr);
            }

            // The install path is built from the staging folder and the local file name, and the
            // same path is deleted when the transfer fails.
            string strDestPath = @"com.apple.nptest.follow.osvicnaksndwoad/" + Path.GetFileName(strPath);
            if (iReturn == 0)
            {
                if (m_pOpsCallback != null)
                {
                    m_ProgressArgs.CompleteSize = 90;
                    AppCallBack(this, m_ProgressArgs);
                    m_childProgress = new InatallCallBackClass(AppCallBack, 90, 100, 100, string.Empty);
                }

                iReturn = InstallApp(strDestPath, strPath, null, AppCallBack, out errorMsg);
            }
            else
            {
                // The native error text is passed through TranslateInstallError. If the result is
                // still empty, the fixed fallback text is used.
                errorMsg = MobileDeviceNative.GetErrorText(iReturn);
                errorMsg = TranslateInstallError(errorMsg, iReturn);

                //安装失败时移除残余的临时目录
                this.MediaFileSystem.DeleteDirectory(strDestPath, true);
                if (string.IsNullOrEmpty(errorMsg))
                {
                    errorMsg = "!<com.apple.nptest.follow.osvicnaksndwoad>";
                }
            }

            return iReturn;
        }

        /// <summary>
        /// 安装事件处理
        /// </summary>
        /// <param name="sender">objsender.</param>
        /// <param name="e">eventargs.</param>
        private void OnAppOperationProgress(object sender, AppOperationProgressEventArgs e)
        {
            // Counts the event for the idle timer and forwards the proxy's percentage into the
            // current child window.
            result++;
            if (e != null)
            {
                if (m_childProgress != null)
                {
                    m_childProgress.SetChiledProgress(e.Percentage, 100, string.Empty);
                }
            }
        }

        /// <summary>
        /// 安装错误变换
        /// </summary>
        /// <param name="strErr">strErr.</param>
        /// <param name="iErrCode">iErrCode.</param>
        /// <returns>errInc.</returns>
        internal string TranslateInstallError(string strErr, int iErrCode)
        {
            string errMsg = string.Empty;
            string errInc = string.Empty;
            // The listed native codes get fixed messages. Otherwise a text starting with the
            // install-directory phrase is kept, and any other code returns the original text
            // unchanged.
            if (iErrCode == -402620415)
            {
                errMsg = "ipa包已损坏,无法安装!(-402620415)";
            }
            else if (iErrCode == -402620391)
            {
                errMsg = "ipa包已损坏,无法安装!(-402620415)";
            }
            else if (iErrCode == -402653056)
            {
                //找不到APP BundleId
                errMsg = "找不到APP标识，无法安装!(-402653056)";
            }
            else if (iErrCode == -402653183)
            {
                //未知错误
                errMsg = "未知错误，无法安装!(-402653183)";
            }

            if (string.IsNullOrEmpty(errMsg) && strErr.StartsWith("Installdir file cannot be established"))
            {
                errMsg = strErr;
            }

            if (!string.IsNullOrEmpty(errMsg))
            {
                errInc = errMsg;
            }

            if (string.IsNullOrEmpty(errInc))
            {
                errInc = strErr;
            }

            return errInc;
        }

        /// <summary>
        /// 文件传输进度回调.
        /// </summary>
        /// <param name="iPos">iPos.</param>
        /// <param name="lSize">lSize.</param>
        /// <param name="iSpeed">iSpeed.</param>
        /// <param name="strPara">filePath.</param>
        /// <param name="bCancel">bcancel.</param>
        private void OnDataTransfer(long iPos, long lSize, int iSpeed, string strPara, ref bool bCancel)
        {
            // Counts the callback and forwards both values, cast to int, into the current child
            // window. Nothing here sets bCancel, so a copy is never cancelled from this side.
            result++;
            if (m_pOpsCallback != null && m_ProgressArgs != null)
            {
                if (m_childProgress != null)
                {
                    m_childProgress.SetChiledProgress((int)lSize, (int)iPos, string.Empty);
                }
            }
        }

        /// <summary>
        /// 系统传输接口进度回调
        /// </summary>
        /// <param name="cfcallback">cfcallback.</param>
        /// <param name="cfoptiondic">cfoptiondic.</param>
        private void OnTransferCallback(IntPtr cfcallback, IntPtr cfoptiondic)
        {
            result++;
            if (cfcallback != IntPtr.Zero)
            {
                // The status dictionary is converted to managed form. A percentage is forwarded
                // only when the status text is "InstallComplete" and a PercentComplete entry
                // exists.
                Dictionary<object, object> dict = (Dictionary<object, object>)CFConverter.FromCFObject(cfcallback);
                object obj = string.Empty;
                dict.TryGetValue("Status", out obj);
                if (obj.ToString() == "InstallComplete" && dict.ContainsKey("PercentComplete"))
                {
                    int inow = int.Parse(dict["PercentComplete"].ToString());
                    if (m_childProgress != null)
                    {
                        m_childProgress.SetChiledProgress(inow, 100, string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// 进度时间计算与转换
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">event.</param>
        private void OnProgressTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A tick counts as idle when the activity counter has not moved. Each idle tick
            // reports idle × 20 / iMAXLoopWaitTime plus the counter against a total of 20. For
            // example, divisor 6, three idle ticks and counter 0 give 10 of 20, half the window. A
            // zero divisor reports nothing.
            if (m_iLastResult == result)
            {
                ++m_iIdleCount;
                if (iMAXLoopWaitTime > 0)
                {
                    int delta = m_iIdleCount * 20 / iMAXLoopWaitTime;
                    if (result > 0)
                        delta += result;
                    if (m_childProgress != null)
                    {
                        m_childProgress.SetChiledProgress(delta, 20, string.Empty);
                    }
                }
            }
            m_iLastResult = result;
        }
        #endregion

        #region 应用操作备用方案.

        /// <summary>
        /// 应用列表.
        /// </summary>
        /// <param name="type">指定类型类别.</param>
        /// <returns>应用信息.</returns>
        public Dictionary<object, object> InstalledApplications(ApplicationType type)
        {
            // The property creates the proxy when it does not exist yet.
            return InstallationProxyCore.GetInstalledAppCommonUseInfos(type, false);
        }

        /// <summary>
        /// 应用卸载 安装编号来标识
        /// </summary>
        /// <param name="strAppID">应用标识.</param>
        /// <returns>0卸载成功, -1卸载失败.</returns>
        public int UninstallApplication(string strAppID)
        {
            // Maps the proxy's boolean result to 0 or -1.
            if (!this.InstallationProxyCore.UnistallApp(strAppID))
            {
                return -1;
            }

            return 0;
        }

        #endregion

        #region 其他

        /// <summary>
        /// 比较设备是否相同
        /// </summary>
        /// <param name="obj">其他设备</param>
        /// <returns>TRUE相同FALSE不同</returns>
        public override bool Equals(iDeviceInfo obj)
        {
            iPhoneDevice device = obj as iPhoneDevice;
            // Two wrappers are equal only when they hold the same native handle pointer, whatever
            // their identity fields say.
            return device != null && device.m_iPhoneHandle == m_iPhoneHandle;
        }

        /// <summary>
        /// iDeviceInfo.ToString()
        /// </summary>
        /// <returns>结果.</returns>
        public override string ToString()
        {
            // Every mode other than USB, including the unset default, is labelled Wi-Fi.
            if (this.ConnectMode != ConnectMode.USB)
            {
                return "[WIFI]" + DeviceName + "(" + Version + ")";
            }

            return "[USB]" + DeviceName + "(" + Version + ")";
        }

        /// <summary>
        /// 获取本机配对标识
        /// </summary>
        /// <returns>标识串,不存在时为空.</returns>
        private string JailBreak_GetDeviceIdentifier()
        {
            // Reads this computer's pair-record plist under the roaming application-data folder.
            // When the stored host id bytes are long enough, eight bytes at the fixed offset are
            // read with BitConverter as an Int64 and formatted as upper-case hex. The length check
            // leaves room for those eight bytes, and any missing piece gives empty text.
            string strPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), CoreDeviceConstants.NP_LD_SERVICE_PAIR_RECORD_PLIST_FILE);
            if (System.IO.File.Exists(strPath))
            {
                Dictionary<object, object> xml = iPhoneFramewave.ManagedObjectFromPlistFile(strPath) as Dictionary<object, object>;
                if (xml != null && xml.ContainsKey(CoreDeviceConstants.NP_LD_SERVICE_PLIST_PAIR_RECORD))
                {
                    Dictionary<object, object> dictIdentifier = xml[CoreDeviceConstants.NP_LD_SERVICE_PLIST_PAIR_RECORD] as Dictionary<object, object>;
                    if (dictIdentifier != null && dictIdentifier.ContainsKey(CoreDeviceConstants.NP_LD_SERVICE_PLIST_PAIR_RECORD_HOSTID))
                    {
                        byte[] objValue = dictIdentifier[CoreDeviceConstants.NP_LD_SERVICE_PLIST_PAIR_RECORD_HOSTID] as byte[];
                        if (objValue != null && objValue.Length > 0x9b6)
                        {
                            return BitConverter.ToInt64(objValue, 0x9ae).ToString("X");
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 打开iTunes_WIFI功能
        /// </summary>
        /// <returns>TRUE打开成功FALSE打开失败</returns>
        public bool EnableiTunesWiFi()
        {
            // Allowed only under the iTunes112 type and only on "5.0" or later. Both checks throw
            // instead of returning false.
            if (DeviceManager.Instance.ITunesType != iTunesVersionType.iTunes112)
            {
                throw new System.InvalidOperationException("iTunes11.1.5及以下环境禁止使用");
            }

            if (VersionNumber < 5000)
            {
                throw new System.InvalidOperationException("设备版本号低于iTunes11.1.5支持的版本504，禁止使用该方法");
            }

            // Without a local host identifier the method returns false without contacting the
            // device.
            string strDeviceId = JailBreak_GetDeviceIdentifier();
            if (string.IsNullOrEmpty(strDeviceId))
            {
                return false;
            }

            lock (sessionLock)
            {
                int iRet = JailBreak_Chk();
                if (iRet == 0)
                {
                    iRet = DeviceConnectSSLEx();
                    if (iRet == 0)
                    {
                        IList<object> lstArray = CFTryGetArrayValue(CFConverter.ToCFObject("com.apple.mobile.wireless_lockdown"), CFConverter.ToCFObject("WirelessHosts"));
                        if (lstArray == null)
                        {
                            lstArray = new List<object>();
                        }

                        // The identifier is added and the list written back only when it is not
                        // already there. When it is, iRet stays at the session's 0 and the later
                        // steps still run.
                        bool fExistId = false;
                        foreach (var id in lstArray)
                        {
                            if (id.ToString() == strDeviceId)
                            {
                                fExistId = true;
                                break;
                            }
                        }

                        if (!fExistId)
                        {
                            lstArray.Add(strDeviceId);
                            iRet = CFSetValue("com.apple.mobile.wireless_lockdown", "WirelessHosts", lstArray);
                        }

                        //打开wifi功能.
                        if (iRet == 0)
                        {
                            // Each later step runs only when the previous step returned 0. The
                            // method's result is the last non-skipped step's code.
                            iRet = MobileDeviceNative.AMDeviceSetWirelessBuddyFlags(GetNativeHandle(), 2);
                        }
                        if (iRet == 0)
                        {
                            iRet = CFSetValue(CoreDeviceConstants.NP_LD_DOMAIN_userintereface_device_name, "EnableWifiConnections", true);
                        }

                        DisConectSSLToDevice();
                    }

                    HouseArrestDisconnected();
                }

                return iRet == 0;
            }
        }

        /// <summary>
        /// 关闭iTunes_WIFI
        /// </summary>
        /// <param name="disableAllPc">TRUE关闭所有计算机FALSE仅关闭本机</param>
        /// <returns>TRUE关闭成功FALSE关闭失败</returns>
        public bool DisableiTunesWiFi(bool disableAllPc)
        {
            // Allowed only under the iTunesOld type and on "5.0" or later. This is a different
            // type from the one EnableiTunesWiFi requires.
            if (DeviceManager.Instance.ITunesType != iTunesVersionType.iTunesOld)
            {
                throw new System.InvalidOperationException("iTunes11.1.5以上禁止使用");
            }

            if (VersionNumber < 5000)
            {
                throw new System.InvalidOperationException("设备版本号低于iTunes11.1.5支持的版本504，禁止使用该方法");
            }

            string strDeviceId = string.Empty;
            if (!disableAllPc)
            {
                strDeviceId = JailBreak_GetDeviceIdentifier();
                if (string.IsNullOrEmpty(strDeviceId))
                {
                    return false;
                }
            }

            lock (sessionLock)
            {
                int iRet = JailBreak_Chk();
                if (iRet == 0)
                {
                    iRet = DeviceConnectSSLEx();
                    if (iRet == 0)
                    {
                        // A missing host list changes nothing on the device, and iRet stays at the
                        // session's 0, so the method returns true.
                        IList<object> lstArray = CFTryGetArrayValue(CFConverter.ToCFObject("com.apple.mobile.wireless_lockdown"), CFConverter.ToCFObject("WirelessHosts"));
                        if (lstArray != null)
                        {
                            if (disableAllPc)
                            {
                                lstArray.Clear();
                            }
                            else
                            {
                                bool fExistId = false;
                                // Removes entries equal to the identifier and steps the index back
                                // after each removal.
                                for (int i = 0; i < lstArray.Count; i++)
                                {
                                    if (lstArray[i].ToString() == strDeviceId)
                                    {
                                        fExistId = true;
                                        lstArray.RemoveAt(i);
                                        i = i > 0 ? i - 1 : 0;
                                    }
                                }

                                // A non-empty list is written back only when something was
                                // removed.
                                if (lstArray.Count != 0)
                                {
                                    if (fExistId)
                                    {
                                        iRet = CFSetValue("com.apple.mobile.wireless_lockdown", "WirelessHosts", lstArray);
                                    }
                                }
                            }

                            // An empty list removes the key from the device and turns off Wi-Fi
                            // connections. The removal's result is overwritten by the final
                            // write's result.
                            if (lstArray.Count == 0)
                            {
                                IntPtr pNode1 = CFConverter.ToCFObject("com.apple.mobile.wireless_lockdown");
                                IntPtr pNode2 = CFConverter.ToCFObject("WirelessHosts");
                                iRet = MobileDeviceNative.AMDeviceRemoveValue(m_iPhoneHandle, pNode1, pNode2);
                                if (pNode1 != IntPtr.Zero)
                                {
                                    CoreFoundationNativeMethods.Release(pNode1);
                                }

                                if (pNode2 != IntPtr.Zero)
                                {
                                    CoreFoundationNativeMethods.Release(pNode2);
                                }

                                iRet = CFSetValue(CoreDeviceConstants.NP_LD_DOMAIN_userintereface_device_name, "EnableWifiConnections", false);
                            }
                        }

                        DisConectSSLToDevice();
                    }

                    HouseArrestDisconnected();
                }

                return iRet == 0;
            }
        }

        /// <summary>
        /// 打包文件库
        /// </summary>
        /// <param name="eType">文件夹类型</param>
        /// <param name="strSavePath">保存路径</param>
        /// <returns>操作结果.</returns>
        public int DownloadFileRelayArchive(RelayType eType, string strSavePath)
        {
            // Uses the relay client created on first use, which persists across reconnects.
            return this.GetRelayDownloader().RelayToFile(eType, strSavePath);
        }

        /// <summary>
        /// 销毁激活操作
        /// </summary>
        /// <returns>是否成功</returns>
        internal bool ActivateDevice()
        {
            bool fRet = false;
            lock (sessionLock)
            {
                if (JailBreak_Chk() == 0)
                {
                    if (DeviceConnectSSLEx() == 0)
                    {
                        // Despite the method's name, this runs the native deactivate call. Success
                        // clears the activated flag.
                        int iRet = MobileDeviceNative.AMDeviceDeactivate(GetNativeHandle());
                        DisConectSSLToDevice();
                        fRet = iRet == 0;
                        m_bActivateState = !fRet;
                    }

                    HouseArrestDisconnected();
                }

                // On success for "5.0" or later, an observer is registered once to refresh the
                // flag when the activation-state notification arrives. Unlike CheckIdentifyInfo,
                // its test does not exclude "Unactivated".
                if (fRet && VersionNumber >= 5000 && m_ReportActivationState == null)
                {
                    m_ReportActivationState = (t) =>
                    {
                        if (t == NotificationMessageType.ActivationState)
                        {
                            object strActiveState = QueryDeviceValue("", "ActivationState");
                            if (strActiveState != null)
                            {
                                string strState = strActiveState.ToString();
                                m_bActivateState = !string.IsNullOrEmpty(strState) && strState != "MobileDeviceActivationStateUnrecognized";
                            }
                        }
                    };

                    this.NotificationProxyCore.ObserveNotification(NotificationMessageType.ActivationState, m_ReportActivationState);
                }
            }

            return fRet;
        }

        /// <summary>
        /// 重启设备
        /// </summary>
        public void Reboot()
        {
            // Calls the native recovery-mode reboot directly on the handle, without a connection
            // or session.
            MobileDeviceNative.AMRecoveryModeDeviceReboot(m_iPhoneHandle);
        }

        /// <summary>
        /// 使用激活记录激活设备
        /// </summary>
        /// <param name="objExpress">激活记录</param>
        /// <returns>TRUE激活成功FALSE激活失败.</returns>
        internal bool SetActivationKey(object objExpress)
        {
            bool fIsHanding = false;
            lock (sessionLock)
            {
                if (JailBreak_Chk() == 0)
                {
                    if (DeviceConnectSSLEx() == 0)
                    {
                        // The record is converted to CF, used for the native activate call and
                        // then released. The flag is set to the result even when the connect or
                        // session failed, which gives false.
                        IntPtr cfRecord = CFConverter.ToCFObject(objExpress);
                        int iRet = MobileDeviceNative.AMDeviceActivate(GetNativeHandle(), cfRecord);
                        CoreFoundationNativeMethods.Release(cfRecord);
                        fIsHanding = iRet == 0;
                        DisConectSSLToDevice();
                    }

                    HouseArrestDisconnected();
                }

                m_bActivateState = fIsHanding;
                return fIsHanding;
            }
        }

        /// <summary>
        /// 激活状态
        /// </summary>
        /// <param name="bActivateState">状态</param>
        internal void SetActivated(bool bActivateState)
        {
            // Sets the flag only. No device call is made.
            this.m_bActivateState = bActivateState;
        }

        /// <summary>
        /// 启动越狱状态检测定时器
        /// </summary>
        private void StartJailBreakDetect()
        {
            // Runs only over USB and only when VersionNumber is strictly above 5000, so "5.0"
            // itself is left out. The first check comes after 30 s.
            if (m_iPhoneConnectMode == ConnectMode.USB && VersionNumber > 5000)
            {
                m_objProtocals = false;
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Interval = 30 * 1000;
                m_lDetectTimerStart = timer;
                m_lDetectTimerStart.Elapsed += OnJailBreakDetectElapsed;
                m_lDetectTimerStart.Enabled = true;
                m_lDetectTimerStart.Start();
            }
        }

        /// <summary>
        /// 越狱状态检测
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">event.</param>
        private void OnJailBreakDetectElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Until a match is found, every tick scans all running processes for names
                // containing any of the three listed fragments. A match sets the flag and shortens
                // the interval to 10 s.
                if (!m_objProtocals)
                {
                    Process[] myAary = Process.GetProcesses();
                    foreach (Process myp in myAary)
                    {
                        string devname = myp.ProcessName;
                        if (devname.Contains("iTunesMobileDevice") || devname.Contains("Matrix") || devname.Contains("PP_Tongbu"))
                        {
                            m_objProtocals = true;
                            m_lDetectTimerStart.Interval = 10 * 1000;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // With the flag set, each tick connects a new root file system. On success its session
            // replaces the one in m_Root, the timer stops and DeviceJailBreakChangeHandle is
            // raised once.
            if (m_objProtocals)
            {
                RootFileSystem rotfs = new RootFileSystem(this, this.MediaFileSystem);
                m_bJailBreak = rotfs.Connect();
                if (m_bJailBreak)
                {
                    m_Root.IsConnected = false;
                    m_Root.SetSessionHandle(rotfs.GetSessionHandle());
                    m_Root.IsConnected = true;
                    if (m_lDetectTimerStart != null)
                    {
                        m_lDetectTimerStart.Stop();
                    }

                    if (DeviceJailBreakChangeHandle != null)
                    {
                        DeviceJailBreakChangeHandle(this, new EventArgs());
                    }
                }
            }
        }

        private static bool IsActivationRecordEntry(KeyValuePair<object, object> item)
        {
            // Case-insensitive match on the key text, used by ConnectToPhone to decide the
            // jailbreak flag.
            return item.Key.ToString().ToLower().Contains("activationrecord");
        }

        private static object ConvertAnyValue(IntPtr mDataList)
        {
            // Converts any CF type. QueryDeviceValue uses it, so callers receive whatever managed
            // type CFConverter produces.
            if (mDataList != IntPtr.Zero)
            {
                return CFConverter.FromCFObject(mDataList);
            }

            return null;
        }

        private static object ConvertDictionaryValue(IntPtr cfValue)
        {
            // The type ID check makes a value of another CF type read as null instead of being
            // converted to the wrong managed type. The string, boolean and number converters below
            // work the same way.
            if (cfValue != IntPtr.Zero && CFConverter.CFGetTypeID(cfValue) == CFConverter.CFDictionaryGetTypeID())
            {
                return CFConverter.FromCFObject(cfValue);
            }

            return null;
        }

        private static object ConvertArrayValue(IntPtr cfValue)
        {
            if (cfValue != IntPtr.Zero && CFConverter.CFGetTypeID(cfValue) == CFConverter.CFArrayGetTypeID())
            {
                // Copied into a List because an object[] seen through IList<object> is fixed-size
                // and would throw on Add or RemoveAt, which the Wi-Fi host editors use.
                object[] inputArray = CFConverter.FromCFObject(cfValue) as object[];
                if (inputArray != null)
                {
                    IList<object> list = new List<object>();
                    foreach (object eachInputObj in inputArray)
                    {
                        list.Add(eachInputObj);
                    }

                    return list;
                }
            }

            return null;
        }

        private static object ConvertStringValue(IntPtr cfValue)
        {
            if (cfValue != IntPtr.Zero && CFConverter.CFGetTypeID(cfValue) == CFConverter.CFStringGetTypeID())
            {
                return CFConverter.FromCFObject(cfValue);
            }

            return null;
        }

        private static object ConvertBooleanValue(IntPtr cfValue)
        {
            if (cfValue != IntPtr.Zero && CFConverter.CFGetTypeID(cfValue) == CFConverter.CFBooleanGetTypeID())
            {
                return CFConverter.FromCFObject(cfValue);
            }

            return null;
        }

        private static object ConvertNumberValue(IntPtr cfValue)
        {
            if (cfValue != IntPtr.Zero && CFConverter.CFGetTypeID(cfValue) == CFConverter.CFNumberGetTypeID())
            {
                return CFConverter.FromCFObject(cfValue);
            }

            return null;
        }
        #endregion

        #region 内部类

        /// <summary>
        /// 磁盘使用情况
        /// </summary>
        public class CoreDiskUsage
        {
            /// <summary>
            /// Plain byte counts filled by GetCoreDiskUsage. Any key the device did not report
            /// stays 0.
            /// </summary>
            public long TotalDiskCapacity;

            public long TotalSystemCapacity;

            public long TotalSystemAvailable;

            public long TotalDataCapacity;

            public long TotalDataAvailable;

            public long AmountDataReserved;

            public long AmountDataAvailable;

            public long MobileApplicationUsage;
        }

        /// <summary>
        /// 安装子进度换算
        /// </summary>
        public class InatallCallBackClass
        {
            /// <summary>
            /// Maps a child step's progress into the window from start to end on a scale of max.
            /// Reports are raised with this object as the sender, not the device.
            /// </summary>
            private StoryRuningProgressHandler m_callback;

            private int m_iStartValue;

            private int m_iEndValue;

            private int m_iMaxValue;

            private string m_strInfo = string.Empty;

            /// <summary>
            /// 初始化<see cref="InatallCallBackClass"/>类的实例.
            /// </summary>
            /// <param name="_callback">进度回调.</param>
            /// <param name="mStarValue">起始进度.</param>
            /// <param name="mEndValue">结束进度.</param>
            /// <param name="maxValue">进度总量.</param>
            /// <param name="strInfo">提示信息.</param>
            public InatallCallBackClass(StoryRuningProgressHandler _callback, int mStarValue, int mEndValue, int maxValue, string strInfo)
            {
                m_callback = _callback;
                m_iStartValue = mStarValue;
                m_iEndValue = mEndValue;
                m_iMaxValue = maxValue;
                m_strInfo = strInfo;
            }

            /// <summary>
            /// 按子进度换算并上报总进度
            /// </summary>
            /// <param name="value">当前值.</param>
            /// <param name="TotValue">总值.</param>
            /// <param name="strTip">提示信息.</param>
            public void SetChiledProgress(int value, int TotValue, string strTip)
            {
                if (m_callback != null)
                {
                    // The offset is floor(value / total × range). For example, window 6 to 66 with
                    // 50 of 100 gives 30 and reports 36. Zero offsets are not reported.
                    int iRange = m_iEndValue - m_iStartValue;
                    if (iRange > 0 && TotValue > 0)
                    {
                        double dValue = value;
                        double dOffset = (long)(dValue / TotValue * iRange);
                        if (dOffset > 0)
                        {
                            double dPos = m_iStartValue + dOffset;
                            if (!string.IsNullOrEmpty(strTip))
                            {
                                m_strInfo = strTip;
                            }

                            // A position that reaches the window's end is clamped and then
                            // dropped. For example, 100 of 100 gives 66, which is not reported, so
                            // the caller's own next step reports past the window's end.
                            dPos = dPos > m_iEndValue ? m_iEndValue : dPos;
                            if (dPos < m_iEndValue)
                            {
                                m_callback(this, new StoryRuningProgressEventArgs((long)dPos, (long)m_iMaxValue, m_strInfo));
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
