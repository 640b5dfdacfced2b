/*
 * Gathers the fixed strings the device code uses: lockdown value keys and domains, the sync
 * notification names and sync-lock path, installation_proxy commands, option and reply keys, and
 * Apple TV product types, plus the AFC connection mode and the local machine name. Every member
 * but LocalHost is a const, so its value is built into each use at compile time. LocalHost is read
 * once, when DeviceServer is first used. Several constants share a value, and the comments below
 * point these out, so editing one leaves its twins unchanged.
 */
namespace MileLia
{
	/// <summary>
	/// Lockdown domains and keys.
	/// </summary>
	internal static class CoreDeviceConstants
	{
		/// <summary>
		/// The keys carry no domain of their own; domains are separate constants, such as
		/// NP_LD_DEVICE_DOMAIN and the names containing DOMAIN.
		/// </summary>
		internal const string NP_LD_AmountDataAvailable = "AmountDataAvailable";
		internal const string NP_LD_AmountDataReserved = "AmountDataReserved";
		internal const string NP_LD_TotalDataAvailable = "TotalDataAvailable";
		internal const string NP_LD_TotalDataCapacity = "TotalDataCapacity";
		internal const string NP_LD_TotalDiskCapacity = "TotalDiskCapacity";
		internal const string NP_LD_TotalSystemAvailable = "TotalSystemAvailable";
		internal const string NP_LD_TotalSystemCapacity = "TotalSystemCapacity";
		internal const string NP_LD_MobileApplicationUsage = "MobileApplicationUsage";
		internal const string NP_LD_DEVICE_DOMAIN = "com.apple.disk_usage";
		internal const string NP_LD_BASEBAND_CERT_ID_KEY = "BasebandCertId";
		internal const string NP_LD_BASEBAND_NONCE_KEY = "BasebandNonce";
		internal const string NP_LD_BASEBAND_SERIAL_NUMBER_KEY = "BasebandSerialNumber";
		internal const string NP_LD_BASEBAND_VERSION_KEY = "BasebandVersion";
		internal const string NP_LD_BPSN_KEY = "BasebandGoldCertId";
		internal const string NP_LD_BLUETOOTHADDR_KEY = "BluetoothAddress";
		internal const string NP_LD_WIFIADDR_KEY = "WiFiAddress";
		internal const string NP_LD_CPU_ARCHITECTURE_KEY = "CPUArchitecture";
		// DeviceType holds the product-type code ("iPhone7,2"), as iDeviceInfo documents it.
		internal const string NP_LD_DEVICE_CLASS_KEY = "ProductType";
		internal const string NP_LD_DEVICE_COLOR_KEY = "DeviceColor";
		internal const string NP_LD_DEVICE_ENCLOSURE_COLOR_KEY = "DeviceEnclosureColor";
		internal const string NP_LD_DEVICE_HARDWARE_VERSON_KEY = "HardwareModel";
		/// <summary>
		/// Same value as NP_LD_DEVICE_CLASS_KEY.
		/// </summary>
		internal const string NP_LD_DEVICE_PRODUCT_TYPE_KEY = "ProductType";
		// Each key below is that of the value iPhoneDevice fills with it: FirmwareVersion is the
		// version the user sees, and the SIM counts as inserted when the card's ICCID is there.
		internal const string NP_LD_PRODUCT_TYPE_KEY = "ProductVersion";
		/// <summary>
		/// Same value as NP_LD_PRODUCT_TYPE_KEY.
		/// </summary>
		internal const string NP_LD_DEVICE_PRODUCT_VERSION_KEY = "ProductVersion";
		internal const string NP_LD_FIRMWARE_VERSION_KEY = "BuildVersion";
		internal const string NP_LD_DEVICE_REGION_KEY = "IntegratedCircuitCardIdentity";
		internal const string NP_LD_ECID_KEY = "UniqueChipID";
		internal const string NP_LD_IMEI_KEY = "InternationalMobileEquipmentIdentity";
		internal const string NP_LD_IMSI_KEY = "InternationalMobileSubscriberIdentity";
		/// <summary>
		/// Same value as NP_LD_DEVICE_REGION_KEY.
		/// </summary>
		internal const string NP_LD_SIMSTATUS_KEY = "IntegratedCircuitCardIdentity";
		internal const string NP_LD_PHONENUMBER_KEY = "PhoneNumber";
		internal const string NP_LD_MODEL_NUMBER_KEY = "ModelNumber";
		internal const string NP_LD_SERIAL_NUMBER_KEY = "SerialNumber";
		internal const string NP_LD_PASSWORD_PROTECTED_KEY = "PasswordProtected";
		internal const string NP_LD_TIMEZONE_KEY = "TimeZone";
		internal const string NP_LD_TIMEZONEOFFSET_KEY = "TimeZoneOffsetFromUTC";
		internal const string NP_LD_locale_KEY = "RegionInfo";
		internal const string NP_LD_HasTelephonyCommunications = "TelephonyCapability";
		internal const string NP_USERINTERFACE_DEVICE_NAME = "DeviceName";
		/// <summary>
		/// Holds a domain string despite its name; the DeviceName key itself is
		/// NP_USERINTERFACE_DEVICE_NAME above.
		/// </summary>
		internal const string NP_LD_DOMAIN_userintereface_device_name = "com.apple.mobile.wireless_lockdown";
		internal const string NP_LD_WIRELESS_ENABLED_KEY = "EnableWifiConnections";
		internal const string NP_LD_DOMAIN_restriction = "com.apple.mobile.restriction";
		internal const string NP_LD_DOMAIN_behavior_restriction = "com.apple.mobile.behavior_restriction";
		internal const string NP_LD_DOMAIN_behavior_restriction_value = "ProhibitBehavior";
		/// <summary>
		/// Same domain string as NP_LD_DOMAIN_restriction and NP_LD_SERVICE_SHELL_STORE_DOMAIN.
		/// </summary>
		internal const string NP_LD_DOMAIN_shell_store_restriction = "com.apple.mobile.restriction";
		internal const string NP_LD_DOMAIN_WildcardService = "WildcardService";
		internal const string NP_LD_SERVICE_SHELL_STORE_DOMAIN = "com.apple.mobile.restriction";
		internal const string NP_LD_SERVICE_SHELL_STORE_ALLOW_INSTALL = "ProhibitAppInstall";
		/// <summary>
		/// Same value as NP_LD_SERVICE_SHELL_STORE_ALLOW_INSTALL.
		/// </summary>
		internal const string NP_LD_SERVICE_SHELL_STORE_INSTALL = "ProhibitAppInstall";
		/// <summary>
		/// A relative path with forward slashes and no root, so it only names a file once it is
		/// joined to a base directory.
		/// </summary>
		internal const string NP_LD_SERVICE_PAIR_RECORD_PLIST_FILE = "Apple Computer/Lockdown/PairRecord.plist";
		internal const string NP_LD_SERVICE_PLIST_PAIR_RECORD = "PairRecord";
		internal const string NP_LD_SERVICE_PLIST_PAIR_RECORD_HOSTID = "HostID";
	}

	/// <summary>
	/// The sync notifications a host posts and the sync-lock file it holds.
	/// </summary>
	internal static class iTunesVersionConstants
	{
		/// <summary>
		/// The first two members hold the syncWillStart and syncLockRequest notification names, not
		/// application names.
		/// </summary>
		internal const string iTunesAppNameLatest = "com.apple.itunes-mobdev.syncWillStart";
		internal const string iTunesAppNameDevice = "com.apple.itunes-mobdev.syncLockRequest";
		internal const string iTunesSyncStartMessage = "com.apple.itunes-mobdev.syncDidStart";
		internal const string iTunesSyncStopMessage = "com.apple.itunes-mobdev.syncDidFinish";
		/// <summary>
		/// Unlike the four notification names above, this value starts with a slash.
		/// </summary>
		internal const string iTunesMobileSyncDeviceClass = "/com.apple.itunes.lock_sync";
	}

	/// <summary>
	/// installation_proxy commands and option keys.
	/// </summary>
	internal static class OperationCommandDictionary
	{
		internal const string Install = "Install";
		internal const string Upgrade = "Upgrade";
		internal const string Uninstall = "Uninstall";
		/// <summary>
		/// At run time only the values exist, and several of them differ from their names: Lookup,
		/// Remove, ApplicationPath, MetaOptions and ArchiveOptions.
		/// </summary>
		internal const string Lookup = "LookupArchives";
		internal const string Archive = "Archive";
		internal const string Restore = "Restore";
		internal const string Remove = "RemoveArchive";
		internal const string CheckCapabilitiesMatch = "CheckCapabilitiesMatch";
		internal const string ApplicationPath = "PackagePath";
		internal const string ApplicationIdentifier = "ApplicationIdentifier";
		internal const string ApplicationType = "ApplicationType";
		internal const string User = "User";
		/// <summary>
		/// User, System, Internal and Any spell the members of the ApplicationType enum, so
		/// ApplicationType.ToString() yields these exact values.
		/// </summary>
		internal const string System = "System";
		internal const string Internal = "Internal";
		internal const string Any = "Any";
		internal const string ClientOptions = "ClientOptions";
		internal const string MetaOptions = "Capabilities";
		internal const string ReturnAttributes = "ReturnAttributes";
		internal const string ArchiveOptions = "ArchiveType";
		/// <summary>
		/// All, DocumentsOnly and ApplicationOnly match ArchiveMode members by name;
		/// ArchiveMode.Unknow has no counterpart here.
		/// </summary>
		internal const string ClientOptionsArchiveAppAll = "All";
		internal const string ClientOptionsArchiveAppDocumentOnly = "DocumentsOnly";
		internal const string ClientOptionsArchiveAppOnly = "ApplicationOnly";
		internal const string SkipUninstall = "SkipUninstall";
	}

	/// <summary>
	/// installation_proxy reply keys.
	/// </summary>
	internal static class ReplyDictionaryKey
	{
		internal const string Status = "Status";
		internal const string Complete = "Complete";
		internal const string LookupResult = "LookupResult";
		internal const string CapabilitiesSize = "CapabilitiesSize";
		internal const string CapabilitiesList = "CapabilitiesList";
	}

	internal static class CommonNodeKey
	{
		/// <summary>
		/// This is the key under which a message names its command; MobileBackupClient writes the
		/// same "Command" string as a literal rather than through this constant.
		/// </summary>
		internal const string Command = "Command";
	}

	/// <summary>
	/// The mode whose AFC connections carry the secure context of their service connection.
	/// </summary>
	internal static class AFC2ConnectMode
	{
		/// <summary>
		/// A const of enum type: WIFI is 1 in ConnectMode, so a ConnectMode left at its default 0
		/// (USB) is not this mode.
		/// </summary>
		internal const ConnectMode DevicesConnectionMode = ConnectMode.WIFI;
	}

	internal static class DeviceServer
	{
		/// <summary>
		/// This is static readonly rather than const because Environment.MachineName is known only
		/// at run time; it is the computer's NetBIOS name, not the loopback name localhost.
		/// </summary>
		internal static readonly string LocalHost = System.Environment.MachineName;
	}
}

namespace MileLia.ConstField
{
	/// <summary>
	/// Product-type prefixes of the Apple TV generations.
	/// </summary>
	internal static class DeviceType
	{
		internal const string Device_TV_2 = "AppleTV2";
		internal const string Device_TV_3 = "AppleTV3";
		/// <summary>
		/// From here on, the member number and the digit in the value differ; the value string is
		/// what any comparison sees.
		/// </summary>
		internal const string Device_TV_4 = "AppleTV5";
		internal const string Device_TV_5 = "AppleTV6";
	}
}
