/*
 * Presents the device that DeviceManager.Instance currently tracks through one facade. It offers
 * device information properties, file and directory operations on the device, app install and
 * uninstall, transfers in both directions, and property-list file helpers. The constructor
 * subscribes to the manager's StatusChanged event. On a Connected message it hooks the current
 * device's delete events and relays them through its own events, and it passes each status message
 * on through ConnectEvent. Most device-specific members first compare the ConnectMode property
 * with USB or iTunesWiFi, cast the current device to iPhoneDevice only then, and otherwise return
 * a default. File operations mostly turn exceptions into false, null, zero or empty results.
 */
namespace MileLia
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Microsoft.Win32;
	using MileLia.CFLib;
	using MileLia.EventHandler;

	/// <summary>
	/// Holds no device reference of its own apart from the fallback serial. Each member reads
	/// DeviceManager.Instance.CurrentDevice when it is called, so results follow whichever device
	/// the manager tracks at that moment.
	/// </summary>
	public class iPhoneFramewave
	{
		/// <summary>
		/// Raised with the sender and arguments of the current device's own DirectoryOrFileDeleting
		/// event, and only while OnDirectoryOrFileDeleting is attached to that device, which starts
		/// with a Connected status message.
		/// </summary>
		public event EventHandler<iPhoneDirectoryOrFileDeletingEventArgs> DirectoryOrFileDeleting;

		/// <summary>
		/// Raised by OnDirectoryOrFileDeleted, passing on the current device's
		/// DirectoryOrFileDeleted notifications unchanged, under the same Connected and
		/// Disconnected hooking as the deleting event.
		/// </summary>
		public event EventHandler<iPhoneDirectoryOrFileDeletedEventArgs> DirectoryOrFileDeleted;

		/// <summary>
		/// Receives every StatusChanged message from the manager, not only Connected and
		/// Disconnected. The message arrives after the delete handlers were hooked or unhooked, so
		/// a subscriber that reacts to Connected already gets delete events relayed.
		/// </summary>
		public event iPhoneConnectEventHandler ConnectEvent;

		/// <summary>
		/// Fallback identifier created once per instance; Serial returns it whenever the current
		/// device is missing or reports an empty UUID, so that identifier stays stable for the life
		/// of this object.
		/// </summary>
		private string Serialnum;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public iPhoneFramewave()
		{
			// Formats a new GUID with a format string from the lookup table, then right-pads it
			// with '0' to at least 40 characters. For example, a 32-character formatted GUID gets
			// eight zeros appended; PadRight leaves a string that is already 40 or more characters
			// long unchanged.
			Serialnum = Guid.NewGuid().ToString(ResourceStrings.StringLookup.GetString(9164)).PadRight(40, '0');
			// The manager's event keeps a delegate to this instance, so the instance stays
			// reachable as long as the singleton does.
			DeviceManager.Instance.StatusChanged += OnStatusChanged;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnStatusChanged(object sender, NotificationMessage e)
		{
			// Removing the handlers before adding them means repeated Connected messages never
			// attach a second copy. In C#, removing a handler that is not attached does nothing,
			// so the first connect is also handled correctly.
			if (e.Message == ConnectNotificationMessage.Connected)
			{
				DeviceManager.Instance.CurrentDevice.DirectoryOrFileDeleting -= OnDirectoryOrFileDeleting;
				DeviceManager.Instance.CurrentDevice.DirectoryOrFileDeleted -= OnDirectoryOrFileDeleted;
				DeviceManager.Instance.CurrentDevice.DirectoryOrFileDeleting += OnDirectoryOrFileDeleting;
				DeviceManager.Instance.CurrentDevice.DirectoryOrFileDeleted += OnDirectoryOrFileDeleted;
			}
			else if (e.Message == ConnectNotificationMessage.Disconnected)
			{
				// Detaching on Disconnected stops relaying delete notifications. Messages other
				// than Connected and Disconnected leave the device hooks as they were.
				DeviceManager.Instance.CurrentDevice.DirectoryOrFileDeleting -= OnDirectoryOrFileDeleting;
				DeviceManager.Instance.CurrentDevice.DirectoryOrFileDeleted -= OnDirectoryOrFileDeleted;
			}
			// The manager's original sender is passed on rather than this facade.
			if (ConnectEvent != null)
			{
				ConnectEvent(sender, e);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDirectoryOrFileDeleting(object sender, iPhoneDirectoryOrFileDeletingEventArgs e)
		{
			// With no subscriber, the device's notification is dropped. The sender, which is the
			// device side, is passed through unchanged.
			if (this.DirectoryOrFileDeleting != null)
			{
				this.DirectoryOrFileDeleting(sender, e);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDirectoryOrFileDeleted(object sender, iPhoneDirectoryOrFileDeletedEventArgs e)
		{
			// Same relay as the deleting handler: the device's sender and arguments are passed on
			// unchanged, and nothing happens with no subscriber.
			if (this.DirectoryOrFileDeleted != null)
			{
				this.DirectoryOrFileDeleted(sender, e);
			}
		}

		#region 设备基本信息

		/// <summary>
		/// 设备所有可区分版本
		/// </summary>
		public string[] DeviceAllVersion
		{
			// Builds a new array of 53 lookup strings on every read, so a caller can change the
			// returned array without affecting later reads.
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new string[]
				{
					ResourceStrings.StringLookup.GetString(23372),
					ResourceStrings.StringLookup.GetString(23382),
					ResourceStrings.StringLookup.GetString(23396),
					ResourceStrings.StringLookup.GetString(23410),
					ResourceStrings.StringLookup.GetString(23420),
					ResourceStrings.StringLookup.GetString(23434),
					ResourceStrings.StringLookup.GetString(23448),
					ResourceStrings.StringLookup.GetString(23462),
					ResourceStrings.StringLookup.GetString(23476),
					ResourceStrings.StringLookup.GetString(23486),
					ResourceStrings.StringLookup.GetString(23500),
					ResourceStrings.StringLookup.GetString(23514),
					ResourceStrings.StringLookup.GetString(23528),
					ResourceStrings.StringLookup.GetString(23542),
					ResourceStrings.StringLookup.GetString(23556),
					ResourceStrings.StringLookup.GetString(23570),
					ResourceStrings.StringLookup.GetString(23580),
					ResourceStrings.StringLookup.GetString(23594),
					ResourceStrings.StringLookup.GetString(23608),
					ResourceStrings.StringLookup.GetString(23618),
					ResourceStrings.StringLookup.GetString(23632),
					ResourceStrings.StringLookup.GetString(23646),
					ResourceStrings.StringLookup.GetString(23656),
					ResourceStrings.StringLookup.GetString(23670),
					ResourceStrings.StringLookup.GetString(23684),
					ResourceStrings.StringLookup.GetString(23698),
					ResourceStrings.StringLookup.GetString(23712),
					ResourceStrings.StringLookup.GetString(23726),
					ResourceStrings.StringLookup.GetString(23736),
					ResourceStrings.StringLookup.GetString(23750),
					ResourceStrings.StringLookup.GetString(23760),
					ResourceStrings.StringLookup.GetString(23770),
					ResourceStrings.StringLookup.GetString(23784),
					ResourceStrings.StringLookup.GetString(23798),
					ResourceStrings.StringLookup.GetString(23808),
					ResourceStrings.StringLookup.GetString(23822),
					ResourceStrings.StringLookup.GetString(23836),
					ResourceStrings.StringLookup.GetString(23846),
					ResourceStrings.StringLookup.GetString(23860),
					ResourceStrings.StringLookup.GetString(23874),
					ResourceStrings.StringLookup.GetString(23884),
					ResourceStrings.StringLookup.GetString(23898),
					ResourceStrings.StringLookup.GetString(23908),
					ResourceStrings.StringLookup.GetString(23922),
					ResourceStrings.StringLookup.GetString(23932),
					ResourceStrings.StringLookup.GetString(23942),
					ResourceStrings.StringLookup.GetString(23956),
					ResourceStrings.StringLookup.GetString(23970),
					ResourceStrings.StringLookup.GetString(23980),
					ResourceStrings.StringLookup.GetString(23994),
					ResourceStrings.StringLookup.GetString(24008),
					ResourceStrings.StringLookup.GetString(24022),
					ResourceStrings.StringLookup.GetString(24036)
				};
			}
		}

		/// <summary>
		/// 设备所有具体型号
		/// </summary>
		public string[] DeviceAllModelName
		{
			// Builds a new 17-entry array on every read. The lookup ids 10274, 11334 and 15434
			// appear here and are also used by MapDeviceTypeToWebPsys, DeviceDiscription and
			// DeviceModelName as prefixes or defaults.
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new string[]
				{
					ResourceStrings.StringLookup.GetString(24050),
					ResourceStrings.StringLookup.GetString(10394),
					ResourceStrings.StringLookup.GetString(24078),
					ResourceStrings.StringLookup.GetString(24098),
					ResourceStrings.StringLookup.GetString(10362),
					ResourceStrings.StringLookup.GetString(24118),
					ResourceStrings.StringLookup.GetString(10274),
					ResourceStrings.StringLookup.GetString(24138),
					ResourceStrings.StringLookup.GetString(24160),
					ResourceStrings.StringLookup.GetString(15434),
					ResourceStrings.StringLookup.GetString(11334),
					ResourceStrings.StringLookup.GetString(24180),
					ResourceStrings.StringLookup.GetString(24196),
					ResourceStrings.StringLookup.GetString(24224),
					ResourceStrings.StringLookup.GetString(24240),
					ResourceStrings.StringLookup.GetString(24256),
					ResourceStrings.StringLookup.GetString(15450)
				};
			}
		}

		/// <summary>
		/// 获取设备唯一标识
		/// </summary>
		public string IdentifyerForStatistical
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Requires a current device. With none, dereferencing CurrentDevice throws
				// NullReferenceException, unlike most properties below, which return a default.
				return DeviceManager.Instance.CurrentDevice.IdentifyerForStatistical;
			}
		}

		/// <summary>
		/// 获取设备afc对象
		/// </summary>
		public IntPtr AFCHandler
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				IntPtr result;
				// Reads the device's own ConnectMode, not this class's property. Only USB yields a
				// handle; iTunesWiFi and every other mode yield IntPtr.Zero, so callers must test
				// for IntPtr.Zero before using it.
				if (DeviceManager.Instance.CurrentDevice.ConnectMode == ConnectMode.USB)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).AFCHandle;
				}
				else
				{
					result = IntPtr.Zero;
				}
				return result;
			}
		}

		/// <summary>
		/// Gets the version of iTunes installed
		/// </summary>
		public static string iTunesVersion
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Default location under the Program Files folder; it is kept only when the
				// registry key below cannot be opened.
				string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ResourceStrings.StringLookup.GetString(24272));
				try
				{
					// The key is opened read-only, since the second argument is false. When the
					// key exists, its default value replaces the computed path.
					RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.StringLookup.GetString(24310), false);
					if (registryKey != null)
					{
						// If the key has no default value, the cast yields null, File.Exists(null)
						// returns false, and the property returns "".
						path = (string)registryKey.GetValue("");
						registryKey.Close();
					}
					string result;
					if (!File.Exists(path))
					{
						result = "";
					}
					else
					{
						// Reads the version resource of the executable. FileVersion can itself be
						// null when the file carries no version information.
						result = FileVersionInfo.GetVersionInfo(path).FileVersion;
					}
					return result;
				}
				catch (Exception ex)
				{
					// Any failure, for example denied registry access, is written to the console,
					// and the property returns "" just as for a missing file.
					Console.WriteLine(ResourceStrings.StringLookup.GetString(24438) + ex.Message);
					string result = "";
					return result;
				}
			}
		}

		/// <summary>
		/// Gets the connection mode.
		/// </summary>
		/// <value>
		/// The connection mode.
		/// </value>
		public ConnectMode ConnectMode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				ConnectMode result;
				// Maps the manager's state to a mode: no device gives UnKnown, an iPhoneDevice
				// reports its own mode, and any other device type counts as Recovery whatever it
				// reports. Every read queries the manager again, so a test such as "USB or
				// iTunesWiFi" reads it twice.
				if (DeviceManager.Instance.CurrentDevice == null)
				{
					result = ConnectMode.UnKnown;
				}
				else if (DeviceManager.Instance.CurrentDevice is iPhoneDevice)
				{
					result = DeviceManager.Instance.CurrentDevice.ConnectMode;
				}
				else
				{
					result = ConnectMode.Recovery;
				}
				return result;
			}
		}

		/// <summary>
		/// 设备是否已经连接
		/// </summary>
		public bool IsConnected
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Short-circuit evaluation keeps the null device from being dereferenced, so the
				// result is false when nothing is tracked.
				return DeviceManager.Instance.CurrentDevice != null && DeviceManager.Instance.CurrentDevice.IsConnected;
			}
		}

		/// <summary>
		/// 设备是否已经越狱
		/// </summary>
		public bool IsJailbreaked
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Same null guard as IsConnected; with no device the result is false, not an
				// exception.
				return DeviceManager.Instance.CurrentDevice != null && DeviceManager.Instance.CurrentDevice.IsJailbreaked;
			}
		}

		/// <summary>
		/// 获取设备serial
		/// </summary>
		/// <value>The serial.</value>
		public string Serial
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Prefers the device UUID. A null or empty UUID, or no device at all, falls back
				// to Serialnum, which is padded to at least 40 characters, so the result is never
				// empty.
				string uUID = "";
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					uUID = DeviceManager.Instance.CurrentDevice.UUID;
				}
				if (string.IsNullOrEmpty(uUID))
				{
					uUID = Serialnum;
				}
				return uUID;
			}
		}

		/// <summary>
		/// 获取设备FirewareVersion
		/// </summary>
		/// <value>The firewire id.</value>
		public string FirewireId
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Starts from a lookup default, which is returned in every mode other than USB and
				// iTunesWiFi, including when no device is present.
				string result = ResourceStrings.StringLookup.GetString(24486);
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					iPhoneDevice iPhoneDevice = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
					result = iPhoneDevice.FirmwareVersion;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备成员VersionNumber的值
		/// </summary>
		public int VersionNumber
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// -1 marks "no device", so callers can tell it apart from a real version number.
				int result = -1;
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					result = DeviceManager.Instance.CurrentDevice.VersionNumber;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备成员Version的值
		/// </summary>
		public string Version
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// With no device the result is "", not null.
				string result = "";
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					result = DeviceManager.Instance.CurrentDevice.Version;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备成员CommonPath的值
		/// </summary>
		public iPhoneCommonPath CommonPath
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Returns null when no device is tracked, so callers must check the result before
				// using it.
				iPhoneCommonPath result = null;
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					result = DeviceManager.Instance.CurrentDevice.CommonPath;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备手机名称(用户设置的名称)
		/// </summary>
		/// <value>The name of the phone.</value>
		public string PhoneName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Returns "" with no device; otherwise whatever name the device reports.
				string result = "";
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					result = DeviceManager.Instance.CurrentDevice.DeviceName;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取IMSI
		/// </summary>
		/// <value>The IMSI.</value>
		public string IMSI
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Outside USB and iTunesWiFi the result is ""; otherwise it is the device's IMSI,
				// which can itself be empty.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					iPhoneDevice iPhoneDevice = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
					result = iPhoneDevice.IMSI;
					if (string.IsNullOrEmpty(result) && !iPhoneDevice.TelephonyCapability)
					{
						return result;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备描述
		/// </summary>
		public string DeviceDiscription
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Builds a multi-line style text from pairs of lookup labels and values, each
				// closed by the separator string with id 24566. When IsConnected is false, the
				// result is the empty string.
				StringBuilder stringBuilder = new StringBuilder();
				if (this.IsConnected)
				{
					// Placeholder used below for IMEI, IMSI, ICCID and phone number when the
					// device reports an empty value. The Get*Text helpers use the same lookup id
					// as their fallback.
					string text = ResourceStrings.StringLookup.GetString(24522);
					stringBuilder.Append(ResourceStrings.StringLookup.GetString(24538));
					stringBuilder.Append(DeviceManager.Instance.CurrentDevice.DeviceTypeText);
					stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
					stringBuilder.Append(ResourceStrings.StringLookup.GetString(24574));
					stringBuilder.Append(DeviceManager.Instance.CurrentDevice.DeviceType);
					stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
					// Recovery mode skips activation, jailbreak, version, baseband and battery.
					// Serial number is the only device field added in that case after the type
					// lines.
					if (this.ConnectMode != MileLia.ConnectMode.Recovery)
					{
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24612));
						stringBuilder.Append(GetActivationStateText());
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24642));
						stringBuilder.Append(GetJailbreakStateText());
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24668));
						stringBuilder.Append(DeviceManager.Instance.CurrentDevice.Version);
						// The build version, wrapped in two lookup strings, is appended only for
						// an iPhoneDevice, right after the version on the same line.
						if (DeviceManager.Instance.CurrentDevice is iPhoneDevice)
						{
							stringBuilder.Append(ResourceStrings.StringLookup.GetString(24706) + (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BuildVersion + ResourceStrings.StringLookup.GetString(24712));
						}
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24718));
						stringBuilder.Append(GetBasebandVersionText());
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24756));
						stringBuilder.Append(GetBatteryStateText());
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
					}
					stringBuilder.Append(ResourceStrings.StringLookup.GetString(24788));
					stringBuilder.Append(GetSerialNumberText());
					stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
					// Color, hardware model, region and the telephony block are added only for USB
					// and iTunesWiFi, where the cast to iPhoneDevice succeeds.
					if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
					{
						iPhoneDevice iPhoneDevice = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24820));
						stringBuilder.Append(GetDeviceColorText());
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24838));
						stringBuilder.Append(iPhoneDevice.HardwareModel);
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24872));
						stringBuilder.Append(GetRegionInfoText());
						stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						// DeviceType re-reads the manager. The telephony block is added only when
						// the type starts with the lookup string 15434.
						if (DeviceType.StartsWith(ResourceStrings.StringLookup.GetString(15434)))
						{
							// When the type equals lookup 11608, the IMEI gets label 24892 and the
							// IMSI and ICCID lines further down are left out; every other matching
							// type gets label 24908 and all four lines.
							if (DeviceType == ResourceStrings.StringLookup.GetString(11608))
							{
								stringBuilder.Append(ResourceStrings.StringLookup.GetString(24892));
							}
							else
							{
								stringBuilder.Append(ResourceStrings.StringLookup.GetString(24908));
							}
							stringBuilder.Append(string.IsNullOrEmpty(iPhoneDevice.IMEI) ? text : iPhoneDevice.IMEI);
							stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
							if (DeviceType != ResourceStrings.StringLookup.GetString(11608))
							{
								stringBuilder.Append(ResourceStrings.StringLookup.GetString(24924));
								stringBuilder.Append(string.IsNullOrEmpty(iPhoneDevice.IMSI) ? text : iPhoneDevice.IMSI);
								stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
								stringBuilder.Append(ResourceStrings.StringLookup.GetString(24940));
								stringBuilder.Append(string.IsNullOrEmpty(iPhoneDevice.ICCID) ? text : iPhoneDevice.ICCID);
								stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
							}
							stringBuilder.Append(ResourceStrings.StringLookup.GetString(24958));
							stringBuilder.Append(string.IsNullOrEmpty(iPhoneDevice.PhoneNumber) ? text : iPhoneDevice.PhoneNumber);
							stringBuilder.Append(ResourceStrings.StringLookup.GetString(24566));
						}
					}
				}
				// Returns whatever has been appended so far; with no connection that is the empty
				// string.
				return stringBuilder.ToString();
			}
		}

		/// <summary>
		/// 获取设备磁盘使用情况
		/// </summary>
		public string DiskUsage
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Returns "" when disconnected or in any mode other than USB and iTunesWiFi;
				// otherwise it returns the device's own disk usage text.
				string result = "";
				if (IsConnected)
				{
					if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
					{
						result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).DiskUsage;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// 获取当前设备的系统语言
		/// </summary>
		public string PhoneCurrentLangLproj
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Requires a current device; with none, this throws NullReferenceException.
				return DeviceManager.Instance.CurrentDevice.CurrentLangLproj;
			}
		}

		public string MapDeviceTypeToWebPsys
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Reads DeviceType once into a local. With no device this is the lookup default,
				// so the prefix tests below still run on a non-null string.
				string deviceType = DeviceType;
				string result;
				// Case-insensitive prefix tests: any of the three prefixes gives 25006, the 11334
				// prefix gives 24988, and anything else gives 25000.
				if (deviceType.StartsWith(ResourceStrings.StringLookup.GetString(10256), StringComparison.OrdinalIgnoreCase) || deviceType.StartsWith(ResourceStrings.StringLookup.GetString(10274), StringComparison.OrdinalIgnoreCase) || deviceType.StartsWith(ResourceStrings.StringLookup.GetString(10292), StringComparison.OrdinalIgnoreCase))
				{
					result = ResourceStrings.StringLookup.GetString(25006);
				}
				else if (deviceType.StartsWith(ResourceStrings.StringLookup.GetString(11334), StringComparison.OrdinalIgnoreCase))
				{
					result = ResourceStrings.StringLookup.GetString(24988);
				}
				else
				{
					result = ResourceStrings.StringLookup.GetString(25000);
				}
				// Runs after the prefix tests and overrides them, so a disconnected state yields
				// 25006 whatever the type string was.
				if (!IsConnected)
				{
					result = ResourceStrings.StringLookup.GetString(25006);
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备类型
		/// </summary>
		/// <value>The type of the device.</value>
		public string DeviceType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Lookup default 25012 is returned when no device is tracked.
				string result = ResourceStrings.StringLookup.GetString(25012);
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					result = DeviceManager.Instance.CurrentDevice.DeviceType;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备类型具体信息
		/// </summary>
		/// <value>The type of the device model.</value>
		public string DeviceModelName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// With no device, the default is lookup 15434, the same id that DeviceAllModelName
				// lists and that DeviceDiscription tests as a type prefix.
				string result = ResourceStrings.StringLookup.GetString(15434);
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					result = DeviceManager.Instance.CurrentDevice.DeviceModelName;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备HardwareModel
		/// </summary>
		/// <value>The device model.</value>
		public string HardwareModel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// "" outside USB and iTunesWiFi; otherwise the value comes from the iPhoneDevice
				// cast.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).HardwareModel;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备ModelNumber
		/// </summary>
		public string DeviceModel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Returns the device's ModelNumber, not its model name; "" outside USB and
				// iTunesWiFi.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).ModelNumber;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备RegionInfo
		/// </summary>
		public string RegionInfo
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Lookup default 25046 outside USB and iTunesWiFi. BluetoothMAC and WIFIMAC use
				// the same default.
				string result = ResourceStrings.StringLookup.GetString(25046);
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).RegionInfo;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取蓝牙MAC地址
		/// </summary>
		public string BluetoothMAC
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Same default and mode rule as RegionInfo.
				string result = ResourceStrings.StringLookup.GetString(25046);
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BluetoothMAC;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取WIFI MAC地址
		/// </summary>
		public string WIFIMAC
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Same default and mode rule as RegionInfo and BluetoothMAC.
				string result = ResourceStrings.StringLookup.GetString(25046);
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					iPhoneDevice iPhoneDevice = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
					result = iPhoneDevice.WifiMac;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备UUID
		/// </summary>
		public string UUID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// With no device, each read returns a new random GUID, so two reads differ, unlike
				// Serial, which reuses Serialnum.
				if (DeviceManager.Instance.CurrentDevice != null)
				{
					return DeviceManager.Instance.CurrentDevice.UUID;
				}
				return Guid.NewGuid().ToString();
			}
		}

		/// <summary>
		/// 获取设备ECID
		/// </summary>
		public long ECID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// 0 is the value outside USB and iTunesWiFi.
				long result = 0L;
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					iPhoneDevice iPhoneDevice = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
					result = iPhoneDevice.ECID;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取BBSerialNumber
		/// </summary>
		public string BBSerialNumber
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// "" outside USB and iTunesWiFi.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BasebandSerialNumber;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取BBGoldCertId
		/// </summary>
		public long BBGoldCertId
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// 0 outside USB and iTunesWiFi, as for ECID.
				long result = 0L;
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BasebandGoldCertId;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取ICCID
		/// </summary>
		public string ICCID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// "" outside USB and iTunesWiFi.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).ICCID;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取BasebandVersion
		/// </summary>
		public string BasebandVersion
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// "" outside USB and iTunesWiFi; DeviceDiscription uses GetBasebandVersionText
				// instead, which adds a placeholder.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BasebandVersion;
				}
				return result;
			}
		}

		public string BasebandNonce
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// "" outside USB and iTunesWiFi.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BasebandNonce;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备编译版本
		/// </summary>
		public string BuildVersion
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// "" outside USB and iTunesWiFi.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BuildVersion;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取设备固件版本
		/// </summary>
		public string FirmwareVersion
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// "" outside USB and iTunesWiFi, unlike FirewireId, which reads the same device
				// field but defaults to a lookup string.
				string result = "";
				if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
				{
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).FirmwareVersion;
				}
				return result;
			}
		}

		/// <summary>
		/// 获取系统MediaFileSystem对象
		/// </summary>
		public IDeviceFileSystem MediaFileSystem
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Requires a current device; with none, this throws NullReferenceException. The
				// same holds for the three properties that follow.
				return DeviceManager.Instance.CurrentDevice.MediaFileSystem;
			}
		}

		/// <summary>
		/// 获取系统RootFileSystem对象
		/// </summary>
		public IDeviceFileSystem RootFileSystem
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DeviceManager.Instance.CurrentDevice.RootFileSystem;
			}
		}

		/// <summary>
		/// 获取AppVendFolderManager对象
		/// </summary>
		public AppVendFolderManager VendFolderManager
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DeviceManager.Instance.CurrentDevice.VendFolderManager;
			}
		}

		public SpringBoardCore SpringBoardClient
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return DeviceManager.Instance.CurrentDevice.SpringBoardClient;
			}
		}

		/// <summary>
		/// 获取当前连接的设备实体
		/// </summary>
		public iDeviceInfo CurrentConnectedDevice
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// May be null when no device is tracked; this is the same object that every other
				// member reads.
				return DeviceManager.Instance.CurrentDevice;
			}
		}

		#endregion

		#region 设备基本方法

		/// <summary>
		/// 修改设备名
		/// </summary>
		/// <param name="newName">设备新名称</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool SetDeviceName(string newName)
		{
			// Returns false without contacting the device outside USB and iTunesWiFi; otherwise it
			// returns the device's own result.
			bool result;
			if (this.ConnectMode != MileLia.ConnectMode.USB && this.ConnectMode != MileLia.ConnectMode.iTunesWiFi)
			{
				result = false;
				return result;
			}
			result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).SetDeviceName(newName);
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetCurrentLang()
		{
			// Requires a current device; with none, this throws NullReferenceException.
			return DeviceManager.Instance.CurrentDevice.CultureInfo;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool StartSync()
		{
			// Only USB starts a sync on the device. Every other mode, including iTunesWiFi and no
			// device, returns true without doing anything.
			return this.ConnectMode != MileLia.ConnectMode.USB || (DeviceManager.Instance.CurrentDevice as iPhoneDevice).StartSync();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool StopSync()
		{
			bool result;
			// Returns true in every mode; over USB the device's sync is stopped first.
			if (this.ConnectMode == MileLia.ConnectMode.USB)
			{
				(DeviceManager.Instance.CurrentDevice as iPhoneDevice).StopSync();
				result = true;
			}
			else
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// 获取setting 下已安装的应用的信息
		/// </summary>
		/// <param name="type">应用类型</param>
		/// <returns></returns>
		[Obsolete("该函式已经过时,建议使用InstallationProxyClient.GetInstalledAppCommonUseInfos函式", false)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Dictionary<object, object> GetInstalledApplicationList(ApplicationType type)
		{
			Dictionary<object, object> result;
			// Outside USB and iTunesWiFi, returns a new empty dictionary rather than null.
			if (this.ConnectMode != MileLia.ConnectMode.USB && this.ConnectMode != MileLia.ConnectMode.iTunesWiFi)
			{
				result = new Dictionary<object, object>();
				return result;
			}
			iPhoneDevice iPhoneDevice = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
			result = iPhoneDevice.InstalledApplications(type);
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int InstallApplication(string strPath, StoryRuningProgressHandler AppCallBack, out string errorMsg)
		{
			// errorMsg is assigned before the device call so the out parameter is defined on every
			// path. -1 is returned outside USB and iTunesWiFi.
			int result = -1;
			errorMsg = string.Empty;
			if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
			{
				result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).InstallApplication(strPath, AppCallBack, out errorMsg);
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool UninstrallApplication(string strAppID)
		{
			// The device's integer result maps to a boolean: 0 becomes true, and any other code
			// becomes false, including the -1 default used when the mode is not USB or iTunesWiFi.
			int result = -1;
			if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
			{
				result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).UninstallApplication(strAppID);
			}
			return 0 == result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool InstallApplicationService(string appInStrallFile, int sign, StoryRuningProgressHandler StoryRun)
		{
			bool result = false;
			// Chooses a handler by sign; a value other than 0, 1 or 2 falls through and returns
			// false.
			if (sign == 0)
			{
				result = InstallApplicationServiceType0(appInStrallFile, StoryRun);
			}
			else if (sign == 1)
			{
				result = InstallApplicationServiceType1(appInStrallFile, StoryRun);
			}
			else if (sign == 2)
			{
				result = InstallApplicationServiceType2(appInStrallFile, StoryRun);
			}
			return result;
		}

		[Obsolete("该函式未实作化", false)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool InstallApplicationServiceType0(string appFile, StoryRuningProgressHandler progress)
		{
			return false;
		}

		[Obsolete("该函式未实作化", false)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool InstallApplicationServiceType1(string appFile, StoryRuningProgressHandler progress)
		{
			return false;
		}

		[Obsolete("该函式未实作化", false)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool InstallApplicationServiceType2(string appFile, StoryRuningProgressHandler progress)
		{
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private int ScaleProgress(int min, int max, int rangeStart, int rangeEnd, int value)
		{
			// Scales value by (max - min) / range with integer division, adds min, then clamps to
			// [min, max]. Example: min 10, max 90, rangeStart 0, rangeEnd 200, value 50 gives 50 *
			// 80 / 200 + 10 = 30. rangeEnd equal to rangeStart makes the division throw
			// DivideByZeroException.
			int range = rangeEnd - rangeStart;
			int result = value * (max - min) / range + min;
			result = ((result < min) ? min : result);
			if (result <= max)
			{
				return result;
			}
			return max;
		}

		/// <summary>
		/// Kicks the out of recovery.
		/// </summary>
		/// <param name="device">The device.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void KickOutOfRecovery(iDeviceInfo device)
		{
			// Static and independent of the manager. Short-circuit evaluation means SetAutoBoot
			// runs only for a Recovery device, and Reboot only when SetAutoBoot returns 0. A
			// Recovery device must be an iPhoneRecovery for the casts to work.
			if (device.ConnectMode == ConnectMode.Recovery && (device as iPhoneRecovery).SetAutoBoot() == 0)
			{
				(device as iPhoneRecovery).Reboot();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<iPhoneFileInfo> GetFileInfos(string path)
		{
			try
			{
				List<iPhoneFileInfo> result;
				// USB and iTunesWiFi read from the iPhoneDevice root file system. WIFI and all
				// other modes return null, and so does any exception, so null means both
				// "unsupported" and "failed".
				switch (this.ConnectMode)
				{
				case ConnectMode.iTunesWiFi:
				case ConnectMode.USB:
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).RootFileSystem.GetFileInfos(path);
					return result;
				case ConnectMode.WIFI:
					result = null;
					return result;
				default:
					result = null;
					return result;
				}
			}
			catch
			{
			}
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public iPhoneFileInfo GetFileInfo(string path)
		{
			try
			{
				iPhoneFileInfo result;
				// Same mode rules as GetFileInfos: null for WIFI, for other modes and for any
				// exception.
				switch (this.ConnectMode)
				{
				case ConnectMode.iTunesWiFi:
				case ConnectMode.USB:
					result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).RootFileSystem.GetFileInfo(path);
					return result;
				case ConnectMode.WIFI:
					result = null;
					return result;
				default:
					result = null;
					return result;
				}
			}
			catch
			{
			}
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DateTime GetFilesModifyTime(string path)
		{
			try
			{
				DateTime result;
				// DateTime.MinValue marks no result. If GetFileInfo returns null, reading
				// ModifyTime throws, and the catch also maps that to MinValue.
				switch (this.ConnectMode)
				{
				case ConnectMode.iTunesWiFi:
				case ConnectMode.USB:
				{
					iPhoneFileInfo fileInfo = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).RootFileSystem.GetFileInfo(path);
					DateTime modifyTime = fileInfo.ModifyTime;
					result = modifyTime;
					return result;
				}
				case ConnectMode.WIFI:
					result = DateTime.MinValue;
					return result;
				default:
					result = DateTime.MinValue;
					return result;
				}
			}
			catch
			{
			}
			return DateTime.MinValue;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string[] GetFiles(string path, bool includeDirs)
		{
			try
			{
				// Returns an empty array, never null, for no device or an error. Any mode with a
				// device, including Recovery, reaches RootFileSystem.
				if (DeviceManager.Instance.CurrentDevice == null)
				{
					return new string[0];
				}
				return DeviceManager.Instance.CurrentDevice.RootFileSystem.GetFiles(path, includeDirs);
			}
			catch
			{
				return new string[0];
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string[] GetFiles(string path)
		{
			try
			{
				// Same behaviour as the two-argument overload, without the includeDirs choice.
				if (DeviceManager.Instance.CurrentDevice == null)
				{
					return new string[0];
				}
				return DeviceManager.Instance.CurrentDevice.RootFileSystem.GetFiles(path);
			}
			catch
			{
				return new string[0];
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public long FileSize(string path)
		{
			long result;
			try
			{
				// Returns 0 for no device, for a Recovery device and on an exception, so a 0
				// cannot be told apart from an empty file.
				if (DeviceManager.Instance.CurrentDevice != null && DeviceManager.Instance.CurrentDevice.ConnectMode != ConnectMode.Recovery)
				{
					result = DeviceManager.Instance.CurrentDevice.RootFileSystem.FileSize(path);
					return result;
				}
				result = 0L;
			}
			catch
			{
				result = 0L;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CreateDirectory(string path)
		{
			try
			{
				// false means no device or an exception as well as a failed create.
				if (DeviceManager.Instance.CurrentDevice == null)
				{
					return false;
				}
				return DeviceManager.Instance.CurrentDevice.RootFileSystem.CreateDirectory(path);
			}
			catch
			{
				return false;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string[] GetDirectories(string path)
		{
			try
			{
				// An empty array, not null, for no device or an error, which keeps GetFilesCount's
				// loop safe.
				if (DeviceManager.Instance.CurrentDevice == null)
				{
					return new string[0];
				}
				return DeviceManager.Instance.CurrentDevice.RootFileSystem.GetDirectories(path);
			}
			catch
			{
				return new string[0];
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool HasDirectories(string path, params string[] args)
		{
			try
			{
				// The UnKnown test only excludes the no-device case. Recovery devices pass it and
				// reach RootFileSystem, and any exception there yields false.
				if (this.ConnectMode != MileLia.ConnectMode.UnKnown)
				{
					return DeviceManager.Instance.CurrentDevice.RootFileSystem.HasDirectories(path, args);
				}
			}
			catch
			{
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Exists(string path)
		{
			bool result;
			try
			{
				// Uses the manager's CurrentConnMode, not the device's ConnectMode or this class's
				// property, to exclude Recovery.
				if (DeviceManager.Instance.CurrentDevice != null && DeviceManager.Instance.CurrentConnMode != ConnectMode.Recovery)
				{
					result = DeviceManager.Instance.CurrentDevice.RootFileSystem.Exists(path);
					return result;
				}
				result = false;
			}
			catch
			{
				result = false;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsDirectory(string path)
		{
			try
			{
				// false for no device or an exception, so callers cannot tell "not a directory"
				// from "could not check".
				if (DeviceManager.Instance.CurrentDevice == null)
				{
					return false;
				}
				return DeviceManager.Instance.CurrentDevice.RootFileSystem.IsDirectory(path);
			}
			catch
			{
				return false;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int GetFilesCount(string path)
		{
			// Counts GetFiles entries at this level, then recurses into each subdirectory. Errors
			// at any level add 0, because both helpers return empty arrays.
			int count = GetFiles(path).Length;
			string[] directories = GetDirectories(path);
			foreach (string directory in directories)
			{
				// The child path trims trailing '/' characters, then appends lookup string 88 and
				// the name. For example, "/a/" with subdirectory "b" becomes "/a" + separator +
				// "b", so the recursion depth equals the depth of the tree.
				count += GetFilesCount(path.TrimEnd('/') + ResourceStrings.StringLookup.GetString(88) + directory);
			}
			return count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Rename(string src, string dst)
		{
			// Short-circuit evaluation skips the call when disconnected. Unlike the delete
			// methods, there is no try/catch here, so exceptions from the file system reach the
			// caller.
			return IsConnected && DeviceManager.Instance.CurrentDevice.RootFileSystem.Rename(src, dst);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DeleteDirectory(string path)
		{
			try
			{
				// Exceptions and a disconnected device both give false.
				if (IsConnected)
				{
					return DeviceManager.Instance.CurrentDevice.RootFileSystem.DeleteDirectory(path);
				}
			}
			catch
			{
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DeleteDirectory(string path, bool recursive)
		{
			try
			{
				// Passes the recursive flag through; failures, exceptions and a disconnected
				// device give false.
				if (IsConnected)
				{
					return DeviceManager.Instance.CurrentDevice.RootFileSystem.DeleteDirectory(path, recursive);
				}
			}
			catch
			{
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DeleteFile(string path)
		{
			try
			{
				// Same guard and error handling as DeleteDirectory.
				if (IsConnected)
				{
					return DeviceManager.Instance.CurrentDevice.RootFileSystem.DeleteFile(path);
				}
			}
			catch
			{
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int StartService(string service, ref IntPtr serviceSocket)
		{
			// Requires a current iPhoneDevice; the returned code is the device's own value.
			iPhoneDevice device = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
			IntPtr serviceConnection = IntPtr.Zero;
			// The service connection, StartServiceSocket's third reference argument, is a local.
			// Anything written back through it is discarded; only the socket reaches the caller.
			return device.StartServiceSocket(service, ref serviceSocket, ref serviceConnection);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopService(ref IntPtr serviceSocket)
		{
			iPhoneDevice iPhoneDevice = DeviceManager.Instance.CurrentDevice as iPhoneDevice;
			// The caller's variable is passed by reference, so any change the device makes to it
			// is visible to the caller.
			iPhoneDevice.ReleaseSocket(ref serviceSocket);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool EnsureHelperDirectories()
		{
			// Directory.CreateDirectory also creates missing parents. The method returns true when
			// both folders exist afterwards. An exception returns false, and the first folder may
			// already have been created by then.
			bool result = false;
			try
			{
				if (!Directory.Exists(DeviceManager.SolreFenPath))
				{
					Directory.CreateDirectory(DeviceManager.SolreFenPath);
				}
				if (!Directory.Exists(DeviceManager.CalleViaPath))
				{
					Directory.CreateDirectory(DeviceManager.CalleViaPath);
				}
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// 传输文件到手机(使用默认参数)
		/// </summary>
		/// <param name="sourceOnComputer">电脑来源文件路径</param>
		/// <param name="destinationOniPhone">手机目的文件路径</param>
		/// <returns>true 拷贝成功且无错误 false 拷贝失败有错误，错误请跟踪Debug.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone)
		{
			// Every CopyToPhone overload funnels into the six-argument version. Omitted callbacks
			// are null, CopyTmpFirst defaults to false, and FileList starts as null.
			List<string> FileList = null;
			return CopyToPhone(sourceOnComputer, destinationOniPhone, null, null, false, ref FileList);
		}

		/// <summary>
		/// 传输文件到手机
		/// </summary>
		/// <param name="sourceOnComputer">电脑来源文件路径</param>
		/// <param name="destinationOniPhone">手机目的文件路径</param>
		/// <param name="CopyTmpFirst">是否先复制临时文件,以防文件出错.</param>
		/// <returns>true 拷贝成功且无错误 false 拷贝失败有错误，错误请跟踪Debug.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, bool CopyTmpFirst)
		{
			List<string> FileList = null;
			return CopyToPhone(sourceOnComputer, destinationOniPhone, null, null, CopyTmpFirst, ref FileList);
		}

		/// <summary>
		/// Copies to phone.
		/// </summary>
		/// <param name="sourceOnComputer">The source on computer.</param>
		/// <param name="destinationOniPhone">The destination oni phone.</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, ref List<string> FileList)
		{
			return CopyToPhone(sourceOnComputer, destinationOniPhone, null, null, false, ref FileList);
		}

		/// <summary>
		/// Copies to phone.
		/// </summary>
		/// <param name="sourceOnComputer">The source on computer.</param>
		/// <param name="destinationOniPhone">The destination oni phone.</param>
		/// <param name="CopyTmpFirst">if set to <c>true</c> [copy tmp first].</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, bool CopyTmpFirst, ref List<string> FileList)
		{
			return CopyToPhone(sourceOnComputer, destinationOniPhone, null, null, CopyTmpFirst, ref FileList);
		}

		/// <summary>
		/// 传输文件到手机
		/// </summary>
		/// <param name="sourceOnComputer">电脑来源文件路径</param>
		/// <param name="destinationOniPhone">手机目的文件路径</param>
		/// <param name="progressCallback">进度回调函式</param>
		/// <param name="completedCallback">回调函式</param>
		/// <returns>true 拷贝成功且无错误 false 拷贝失败有错误，错误请跟踪Debug.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback)
		{
			List<string> FileList = null;
			return CopyToPhone(sourceOnComputer, destinationOniPhone, progressCallback, completedCallback, false, ref FileList);
		}

		/// <summary>
		/// 传输文件到手机
		/// </summary>
		/// <param name="sourceOnComputer">电脑来源文件路径</param>
		/// <param name="destinationOniPhone">手机目的文件路径</param>
		/// <param name="progressCallback">进度回调函式</param>
		/// <param name="completedCallback">回调函式</param>
		/// <param name="CopyTmpFirst">是否先复制临时文件,以防文件出错.</param>
		/// <returns>true 拷贝成功且无错误 false 拷贝失败有错误，错误请跟踪Debug.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, bool CopyTmpFirst)
		{
			List<string> FileList = null;
			return CopyToPhone(sourceOnComputer, destinationOniPhone, progressCallback, completedCallback, CopyTmpFirst, ref FileList);
		}

		/// <summary>
		/// Copies to phone.
		/// </summary>
		/// <param name="sourceOnComputer">The source on computer.</param>
		/// <param name="destinationOniPhone">The destination oni phone.</param>
		/// <param name="progressCallback">The progress callback.</param>
		/// <param name="completedCallback">The completed callback.</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, ref List<string> FileList)
		{
			return CopyToPhone(sourceOnComputer, destinationOniPhone, progressCallback, completedCallback, false, ref FileList);
		}

		/// <summary>
		/// Copies to phone.
		/// </summary>
		/// <param name="sourceOnComputer">The source on computer.</param>
		/// <param name="destinationOniPhone">The destination oni phone.</param>
		/// <param name="progressCallback">The progress callback.</param>
		/// <param name="completedCallback">The completed callback.</param>
		/// <param name="CopyTmpFirst">if set to <c>true</c> [copy tmp first].</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CopyToPhone(string sourceOnComputer, string destinationOniPhone, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, bool CopyTmpFirst, ref List<string> FileList)
		{
			bool result = false;
			// Keeps the caller's final destination, because destinationOniPhone may be given a
			// temporary suffix below and devicePath may have its prefix stripped.
			string finalDestination = destinationOniPhone;
			try
			{
				if (DeviceManager.Instance.CurrentDevice.ConnectMode == ConnectMode.Recovery)
				{
					result = false;
					return result;
				}
				if (CopyTmpFirst)
				{
					// Appends a GUID formatted with the same lookup format the constructor uses,
					// so each call writes to its own temporary name.
					destinationOniPhone += Guid.NewGuid().ToString(ResourceStrings.StringLookup.GetString(9164));
				}
				// Checks for a missing or disconnected device after the temporary name is built;
				// the original destination is still held in finalDestination.
				if (DeviceManager.Instance.CurrentDevice == null || !DeviceManager.Instance.CurrentDevice.IsConnected)
				{
					result = false;
					return result;
				}
				string devicePath = destinationOniPhone;
				// USB and iTunesWiFi paths that start with lookup string 836 go to MediaFileSystem
				// after lookup string 892 is removed. Replace removes every occurrence, not only a
				// leading one. All other paths go to RootFileSystem unchanged.
				if ((this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi) && destinationOniPhone.StartsWith(ResourceStrings.StringLookup.GetString(836)))
				{
					devicePath = destinationOniPhone.Replace(ResourceStrings.StringLookup.GetString(892), "");
					result = DeviceManager.Instance.CurrentDevice.MediaFileSystem.CopyToPhone(sourceOnComputer, devicePath, progressCallback, completedCallback, ref FileList);
				}
				else
				{
					result = DeviceManager.Instance.CurrentDevice.RootFileSystem.CopyToPhone(sourceOnComputer, devicePath, progressCallback, completedCallback, ref FileList);
				}
				if (result)
				{
					if (CopyTmpFirst)
					{
						// Anything already at the final path is removed first, as a directory or
						// as a file, so the rename has a free target. The temporary copy is renamed
						// by its full path; a failed rename makes the result false.
						if (Exists(finalDestination))
						{
							if (IsDirectory(finalDestination))
							{
								DeleteDirectory(finalDestination);
							}
							else
							{
								DeleteFile(finalDestination);
							}
						}
						result = Rename(destinationOniPhone, finalDestination);
					}
				}
			}
			catch
			{
				// Any exception, including one from the Recovery check when no device is tracked,
				// makes the result false.
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer)
		{
			List<string> FileList = null;
			// Every DownFromPhone overload funnels into the six-argument version with the same
			// defaults as the CopyToPhone overloads.
			return this.DownFromPhone(sourceOniPhone, destinationOnComputer, null, null, false, ref FileList);
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <param name="CopyTmpFirst">if set to <c>true</c> [copy tmp first].</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, bool CopyTmpFirst)
		{
			List<string> FileList = null;
			return this.DownFromPhone(sourceOniPhone, destinationOnComputer, null, null, CopyTmpFirst, ref FileList);
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, ref List<string> FileList)
		{
			return this.DownFromPhone(sourceOniPhone, destinationOnComputer, null, null, false, ref FileList);
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <param name="CopyTmpFirst">if set to <c>true</c> [copy tmp first].</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, bool CopyTmpFirst, ref List<string> FileList)
		{
			return this.DownFromPhone(sourceOniPhone, destinationOnComputer, null, null, CopyTmpFirst, ref FileList);
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <param name="progressCallback">The progress callback.</param>
		/// <param name="completedCallback">The completed callback.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback)
		{
			List<string> FileList = null;
			return DownFromPhone(sourceOniPhone, destinationOnComputer, progressCallback, completedCallback, false, ref FileList);
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <param name="progressCallback">The progress callback.</param>
		/// <param name="completedCallback">The completed callback.</param>
		/// <param name="CopyTmpFirst">if set to <c>true</c> [copy tmp first].</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, bool CopyTmpFirst)
		{
			List<string> FileList = null;
			return DownFromPhone(sourceOniPhone, destinationOnComputer, progressCallback, completedCallback, CopyTmpFirst, ref FileList);
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <param name="progressCallback">The progress callback.</param>
		/// <param name="completedCallback">The completed callback.</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, ref List<string> FileList)
		{
			return DownFromPhone(sourceOniPhone, destinationOnComputer, progressCallback, completedCallback, false, ref FileList);
		}

		/// <summary>
		/// Downs from phone.
		/// </summary>
		/// <param name="sourceOniPhone">The source oni phone.</param>
		/// <param name="destinationOnComputer">The destination on computer.</param>
		/// <param name="progressCallback">The progress callback.</param>
		/// <param name="completedCallback">The completed callback.</param>
		/// <param name="CopyTmpFirst">if set to <c>true</c> [copy tmp first].</param>
		/// <param name="FileList">The file list.</param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DownFromPhone(string sourceOniPhone, string destinationOnComputer, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, bool CopyTmpFirst, ref List<string> FileList)
		{
			bool result = false;
			// Keeps the final local path, because destinationOnComputer may get a temporary
			// suffix.
			string fileName = destinationOnComputer;
			try
			{
				if (CopyTmpFirst)
				{
					// The suffix is a fixed lookup string, unlike the per-call GUID in
					// CopyToPhone, so two downloads to the same destination share a temporary
					// path.
					destinationOnComputer += ResourceStrings.StringLookup.GetString(4010);
				}
				if (DeviceManager.Instance.CurrentDevice == null || !DeviceManager.Instance.CurrentDevice.IsConnected)
				{
					result = false;
					return result;
				}
				// The assignment inside the condition stores the transfer result. The rename step
				// runs only when the transfer succeeded.
				if (result = DeviceManager.Instance.CurrentDevice.RootFileSystem.DownFromPhone(sourceOniPhone, destinationOnComputer, progressCallback, completedCallback, ref FileList))
				{
					if (CopyTmpFirst)
					{
						try
						{
							// Asks the device again, after the transfer, whether the source was a
							// directory. This decides whether directory or file moves are used on
							// the computer.
							if (IsDirectory(sourceOniPhone))
							{
								if (Directory.Exists(fileName))
								{
									// Directory.Move and File.Move throw when the target already
									// exists, so any existing target is deleted first, recursively
									// for folders.
									Directory.Delete(fileName, true);
								}
								Directory.Move(destinationOnComputer, fileName);
							}
							else
							{
								if (File.Exists(fileName))
								{
									File.Delete(fileName);
								}
								File.Move(destinationOnComputer, fileName);
							}
						}
						catch
						{
							// A failed move makes the result false, and the downloaded data stays
							// at the suffixed temporary path.
							result = false;
						}
					}
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetActivationStateText()
		{
			// Returns one of two lookup strings, depending on the device's IsActivated flag.
			if (!DeviceManager.Instance.CurrentDevice.IsActivated)
			{
				return ResourceStrings.StringLookup.GetString(25056);
			}
			return ResourceStrings.StringLookup.GetString(25088);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetBatteryStateText()
		{
			string text = "";
			// Reads the device's BetteryState only in USB and iTunesWiFi; an empty or missing
			// value becomes the shared placeholder 24522.
			if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
			{
				text = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BetteryState;
			}
			if (string.IsNullOrEmpty(text))
			{
				text = ResourceStrings.StringLookup.GetString(24522);
			}
			return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetJailbreakStateText()
		{
			// Unlike most helpers, WIFI also reads the device's jailbreak flag. Recovery and every
			// other mode return the placeholder.
			switch (this.ConnectMode)
			{
			case ConnectMode.iTunesWiFi:
			case ConnectMode.USB:
			case ConnectMode.WIFI:
				if (!DeviceManager.Instance.CurrentDevice.IsJailbreaked)
				{
					return ResourceStrings.StringLookup.GetString(25110);
				}
				return ResourceStrings.StringLookup.GetString(25142);
			case ConnectMode.Recovery:
				return ResourceStrings.StringLookup.GetString(24522);
			default:
				return ResourceStrings.StringLookup.GetString(24522);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetBasebandVersionText()
		{
			string text = "";
			// The device value or, when empty, the shared placeholder 24522.
			if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
			{
				text = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).BasebandVersion;
			}
			if (string.IsNullOrEmpty(text))
			{
				text = ResourceStrings.StringLookup.GetString(24522);
			}
			return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetDeviceColorText()
		{
			string text = "";
			if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
			{
				text = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).DeviceColor;
			}
			if (string.IsNullOrEmpty(text))
			{
				// The fallback here is lookup 25168, not the shared placeholder used by the other
				// text helpers.
				text = ResourceStrings.StringLookup.GetString(25168);
			}
			return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetRegionInfoText()
		{
			string text = "";
			if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
			{
				text = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).RegionInfo;
			}
			if (string.IsNullOrEmpty(text))
			{
				// The device's RegionInfo or, when empty, placeholder 24522; the RegionInfo
				// property instead defaults to 25046.
				text = ResourceStrings.StringLookup.GetString(24522);
			}
			return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetSerialNumberText()
		{
			string text = "";
			if (this.ConnectMode == MileLia.ConnectMode.USB || this.ConnectMode == MileLia.ConnectMode.iTunesWiFi)
			{
				text = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).SerialNumber;
			}
			int yearDigit;
			int week;
			if (text != null && text.Length >= 5 && int.TryParse(text.Substring(2, 1), out yearDigit) && int.TryParse(text.Substring(3, 2), out week) && yearDigit < 7)
			{
				yearDigit += 10;
			}
			// The returned text is the serial as read, or placeholder 24522 when it is null or
			// empty.
			if (string.IsNullOrEmpty(text))
			{
				text = ResourceStrings.StringLookup.GetString(24522);
			}
			return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object ManagedObjectFromPlistFile(string path)
		{
			// Hands the path to CFConverter.FromUriString and returns the managed object it
			// builds.
			return CFConverter.FromUriString(path);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object ManagedObjectFromPlistFile(Stream stream)
		{
			// Reads the property list from the stream through CFConverter; the stream is not
			// closed here.
			return CFConverter.ManagedPropertyListFromXMLData(stream);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object ManagedObjectFromPlistFile(byte[] plistData)
		{
			// Same conversion as the stream overload, applied to an in-memory byte array.
			return CFConverter.ManagedPropertyListFromXMLData(plistData);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool SaveManagedObjectToXMLPlist(object managedObject, string savePath)
		{
			// Writes in the XML 1.0 property-list format; the binary variant below differs only in
			// the format constant.
			return CFConverter.WriteManagedPropertyListToPlistFile(managedObject, savePath, CFPropertyListFormat.KCfPropertyListXmlFormatV10);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool SaveManagedObjectToBinaryPlist(object managedObject, string savePath)
		{
			return CFConverter.WriteManagedPropertyListToPlistFile(managedObject, savePath, CFPropertyListFormat.KCfPropertyListBinaryFormatV10);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool BinaryPlistChanage(string path)
		{
			// Returns true when the header does not match lookup 25182, in which case the file is
			// left untouched, or when it was rewritten in XML format. A failed parse, a failed
			// write or an exception returns false.
			bool result = false;
			FileStream fileStream = null;
			try
			{
				fileStream = File.Open(path, FileMode.Open, FileAccess.Read);
				byte[] header = new byte[8];
				// A file shorter than 8 bytes leaves the rest of the header array as zero bytes
				// before the comparison.
				fileStream.Read(header, 0, header.Length);
				// Rewinds the stream so that StreamToCFData reads the file from its first byte,
				// not from after the header.
				fileStream.Seek(0L, SeekOrigin.Begin);
				if (Encoding.Default.GetString(header) != ResourceStrings.StringLookup.GetString(25182))
				{
					result = true;
				}
				else
				{
					IntPtr cfData = CFConverter.StreamToCFData(fileStream);
					if (cfData != IntPtr.Zero)
					{
						// File.Open with this overload shares nothing, so the stream is closed
						// before File.Copy overwrites the same path.
						fileStream.Close();
						string tempFileName = Path.GetTempFileName();
						if (CFConverter.WriteCFPropertyListToFile(cfData, tempFileName, CFPropertyListFormat.KCfPropertyListXmlFormatV10))
						{
							// Overwrites the original file with the XML version held in the
							// temporary file.
							File.Copy(tempFileName, path, true);
							result = true;
						}
						// The temporary file is deleted whether or not the write succeeded.
						File.Delete(tempFileName);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Runs even after the earlier Close. Closing a FileStream a second time has no
				// effect, so this is harmless on every path.
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// Operation: Download device archive for RSD (WiFi Wormhole)
		/// </summary>
		/// <param name="eType">Relay type</param>
		/// <param name="strSavePath">Save path</param>
		/// <returns>The download result.Result of 0 is success,others is failure</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int DownloadFileRelayArchive(RelayType eType, string strSavePath)
		{
			int result = -1;
			// Only USB reaches the device; iTunesWiFi and every other mode return -1, and the
			// device's own result passes through unchanged.
			if (this.ConnectMode == MileLia.ConnectMode.USB)
			{
				result = (DeviceManager.Instance.CurrentDevice as iPhoneDevice).DownloadFileRelayArchive(eType, strSavePath);
			}
			return result;
		}

		#endregion
	}
}
