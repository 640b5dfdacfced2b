using System;

namespace MileLia
{
	/// <summary>
	/// How the current device is reached. USB is the zero member: a device whose mode is not read
	/// keeps it.
	/// </summary>
	public enum ConnectMode
	{
		USB,
		WIFI,
		iTunesWiFi,
		Recovery,
		UnKnown,
		None
	}

	public enum iTunesVersionType
	{
		iTunesOld,
		iTunes112
	}

	/// <summary>
	/// Product-type prefixes of the device kinds.
	/// </summary>
	internal static class iPhoneMachineType
	{
		internal const string iPhone = "iPhone";
		internal const string iPad = "iPad";
		internal const string iPod = "iPod";
		internal const string iPTV = "AppleTV";
	}

	internal static class iPhoneExtensionName
	{
		internal const string ipa = ".ipa";
	}

	public enum ApplicationType
	{
		User,
		System,
		Internal,
		Any
	}

	public enum ArchiveMode
	{
		Unknow,
		All,
		DocumentsOnly,
		ApplicationOnly
	}

	public enum AppOperationStatus
	{
		Start,
		Running,
		Completed,
		Failed
	}

	public enum AppOperationStep
	{
		Transfer,
		Install,
		Upgrade,
		Uninstall,
		Archive,
		RemoveArchive,
		Restore
	}

	/// <summary>
	/// The names are the error texts installation_proxy answers; they are parsed from them.
	/// </summary>
	public enum IPAOperationErrorType
	{
		None,
		UnknowError,
		AlreadyArchived,
		APIInternalError,
		ApplicationAlreadyInstalled,
		ApplicationVerificationFailed,
		ArchiveDestinationCreationFailed,
		BundleRenameFailed,
		DeviceOSVersionTooLow,
		IncorrectArchitecture,
		InstallProhibited,
		MissingBundleExecutable,
		MissingBundleIdentifier,
		PackageExtractionFailed,
		PackageInspectionFailed,
		UninstallProhibited
	}

	public enum iOSSoftwareSigningType
	{
		UnKnow,
		DevelopmentSigning,
		SubmissionSigning
	}

	/// <summary>
	/// The file_relay sources an archive can hold.
	/// </summary>
	public enum RelayType
	{
		AppleSupport,
		Network,
		VPN,
		WiFi,
		UserDatabases,
		CrashReporter,
		tmp,
		SystemConfiguration
	}

	public enum NotificationMessageType
	{
		Unknow,
		SYNC_CANCEL_REQUEST,
		SYNC_SUSPEND_REQUEST,
		SYNC_RESUME_REQUEST,
		PhoneNumberChanged,
		DeviceNameChanged,
		TimeZoneChanged,
		TrustedHostAttached,
		HostAttached,
		HostDetached,
		RegistrationFailed,
		ActivationState,
		BrickState,
		DiskUsageChanged,
		DS_DomainChanged,
		BackupDomainChanged,
		AppInstalled,
		AppUnInstalled,
		DevelopImageMounted,
		AttempActivation,
		ITDBPREP_DID_END,
		LanguageChanged,
		AddressBookPrefChanged,
		ATCIdle
	}

	public enum InterfaceOrientation
	{
		Portrait,
		LandScape
	}

	public enum ScreenOrientation
	{
		Portrait,
		UpsideDownPortTrait,
		LeftLandScape,
		RightLandScape
	}

	public enum ListFilter
	{
		All,
		OnlyFiles,
		OnlyDirectories
	}

	/// <summary>
	/// The AFC link type an operation passes to AFCLinkPath.
	/// </summary>
	public enum FileOpenMode
	{
		HardLink = 1,
		SymbolicLink = 2
	}

	public enum DataClass
	{
		None,
		Media,
		Photo,
		Ringtone,
		VoiceMemo,
		Book,
		Application
	}

	public enum SyncStatus
	{
		UnStarted,
		TransferringFiles,
		FileError
	}

	public enum SyncResult
	{
		Success,
		Failed
	}

	public enum AssetType
	{
		Media,
		Photo
	}
}

namespace MileLia.EventHandler
{
	/// <summary>
	/// The message of a device notification, with its native values.
	/// </summary>
	public enum ConnectNotificationMessage
	{
		Connected = 1,
		Disconnected = 2
	}
}
