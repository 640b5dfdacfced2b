/*
 * Manages apps on a connected device through its installation proxy service: install, upgrade,
 * uninstall, archive, remove archives and look up installed apps and archives. Command requests
 * are dictionaries sent with the base class's SendPropertyList. SendMessageWithFeedBackLoop then
 * reads replies until one reports completion or an error, raising an AppOperationProgress event
 * for each reply. Lookups and direct archive operations use native MobileDevice calls instead,
 * some inside a connect/start-session pair guarded by iPhoneDevice.sessionLock. InstallIPA checks
 * the package against the device, copies it to the device by streaming or through a staging
 * helper, and then HandleIPAPackage sends the install command. The hasStartInstlas flag tracks the
 * service connection: StartInstlasService opens it on demand and CloseInstlasService closes it
 * only when VersionNumber is below 5000, so otherwise it stays open until Dispose or a failure
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MileLia.EventHandler;
using MileLia.CFLib;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using MobileDeviceInterop;
using CoreFoundationInterop;
using DeviceIo;
using Packaging;
namespace MileLia
{
	public partial class InstallationProxyCore : ServiceClientBase, IDisposable
	{
		/// <summary>
		/// Device supplying the native handle, media file system, version numbers and service
		/// sockets for every operation here.
		/// </summary>
		private iPhoneDevice iDevice;

		/// <summary>
		/// Static, so installs sent through HandleIPAPackage run one at a time across every
		/// instance in the process, not only per device.
		/// </summary>
		private static object lockerSendAppBinary;

		/// <summary>
		/// Static lock around the extra package step that HandleIPAPackage runs for checked
		/// packages.
		/// </summary>
		private static object lockerHandleIPA;

		/// <summary>
		/// Reused by SecureTransferProgressCallback: its Percentage keeps the last reported value,
		/// so a callback with the same percentage is not forwarded again.
		/// </summary>
		private AppOperationProgressEventArgs transferOperationProcessArgs;

		/// <summary>
		/// True after StartService succeeded and before the connection is closed. It is cleared on
		/// a null reply, an exception, Dispose, or a close in CloseInstlasService.
		/// </summary>
		private bool hasStartInstlas;

		/// <summary>
		/// Backing delegate for the event below; HandleIPAPackage adds and removes its temporary
		/// handlers on this field directly.
		/// </summary>
		private EventHandler<AppOperationProgressEventArgs> appOperationProgress;

		public event EventHandler<AppOperationProgressEventArgs> AppOperationProgress
		{
			add
			{
				// Lock-free add: build the combined delegate and store it only if the field still
				// holds the value read. If another thread changed it meanwhile, CompareExchange
				// returns the newer value and the loop retries with it.
				EventHandler<AppOperationProgressEventArgs> current = this.appOperationProgress;
				EventHandler<AppOperationProgressEventArgs> original;
				do
				{
					original = current;
					EventHandler<AppOperationProgressEventArgs> updated = (EventHandler<AppOperationProgressEventArgs>)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange<EventHandler<AppOperationProgressEventArgs>>(ref this.appOperationProgress, updated, original);
				}
				while (current != original);
			}
			remove
			{
				// Same compare-and-swap retry as the add accessor, removing the handler instead of
				// combining it.
				EventHandler<AppOperationProgressEventArgs> current = this.appOperationProgress;
				EventHandler<AppOperationProgressEventArgs> original;
				do
				{
					original = current;
					EventHandler<AppOperationProgressEventArgs> updated = (EventHandler<AppOperationProgressEventArgs>)Delegate.Remove(original, value);
					current = Interlocked.CompareExchange<EventHandler<AppOperationProgressEventArgs>>(ref this.appOperationProgress, updated, original);
				}
				while (current != original);
			}
		}

		/// <summary>
		/// Sends a Lookup command on the service connection and returns the LookupResult dictionary
		/// from the first reply. It returns null when the send fails, the reply is not a
		/// dictionary, or the key is missing.
		/// </summary>
		public Dictionary<object, object> ArchivedAppInfos
		{
			get
			{
				Dictionary<object, object> reply = null;
				// The start result is ignored here; if the service is not open, SendPropertyList's
				// result decides whether a reply is read.
				this.StartInstlasService();
				Dictionary<object, object> request = new Dictionary<object, object>();
				request.Add(CommonNodeKey.Command, OperationCommandDictionary.Lookup);
				if (this.SendPropertyList(request))
				{
					reply = (this.ReceiveMessage() as Dictionary<object, object>);
				}
				Dictionary<object, object> lookupResult = null;
				if (reply != null && reply.ContainsKey(ReplyDictionaryKey.LookupResult))
				{
					lookupResult = (reply[ReplyDictionaryKey.LookupResult] as Dictionary<object, object>);
				}
				// Called on every path after the request, but it only closes the connection when
				// VersionNumber is below 5000.
				this.CloseInstlasService();
				return lookupResult;
			}
		}

		/// <summary>
		/// ArchiveReplacingExisting looks for an existing archive at
		/// "&lt;folder&gt;/&lt;bundleid&gt;.zip" here, for example
		/// "/PublicStaging/com.example.app.zip".
		/// </summary>
		public string ApplicationArchivesFolder
		{
			get
			{
				return "/PublicStaging";
			}
		}

		/// <summary>
		/// Service name given to the base class through this override.
		/// </summary>
		protected override string ServiceName
		{
			get
			{
				return "com.apple.mobile.installation_proxy";
			}
		}

		protected override bool AllowUnactivated
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Creates the two shared lock objects once, before any instance can use them.
		/// </summary>
		static InstallationProxyCore()
		{
			lockerSendAppBinary = new object();
			lockerHandleIPA = new object();
		}

		/// <summary>
		/// The transfer args object is created here so SecureTransferProgressCallback always has
		/// one to compare and reuse.
		/// </summary>
		public InstallationProxyCore(iPhoneDevice iDevice) : base(iDevice)
		{
			this.transferOperationProcessArgs = new AppOperationProgressEventArgs();
			this.iDevice = iDevice;
		}

		/// <summary>
		/// Runs subscribers synchronously on the thread that reports progress, which can be the
		/// thread running a native callback; it does nothing when there are no subscribers.
		/// </summary>
		protected void OnOperationProgress(AppOperationProgressEventArgs args)
		{
			if (this.appOperationProgress != null)
			{
				this.appOperationProgress(this, args);
			}
		}

        /// <summary>
        /// Sends Install with ApplicationPath set to a path on the device, plus ClientOptions when
        /// given. It returns true only when a reply's status reports completion. errorMessage
        /// receives the reply's Error text or the connection-failure text.
        /// </summary>
        internal bool InstallPackage(string path, object clientOptions, out string errorMessage)
        {
            errorMessage = string.Empty;
            Dictionary<object, object> dictionary = new Dictionary<object, object>();
            dictionary.Add(CommonNodeKey.Command, OperationCommandDictionary.Install);
            dictionary.Add(OperationCommandDictionary.ApplicationPath, path);
            if (clientOptions != null)
            {
                dictionary.Add(OperationCommandDictionary.ClientOptions, clientOptions);
            }
            return this.SendMessageWithFeedBackLoop(string.Format("Starting {0}...", OperationCommandDictionary.Install), AppOperationStep.Install, dictionary, out errorMessage);
        }
        /// <summary>
        /// Installs from a device-side bundle path through SendInstorUnInstallMessage without
        /// client options.
        /// </summary>
        private bool InstallApp(string appBundle)
		{
			return this.SendInstorUnInstallMessage(appBundle, OperationCommandDictionary.Install, null);
		}

		/// <summary>
		/// Same as InstallApp but sends the Upgrade command.
		/// </summary>
		private bool UpgradeTargetToDevice(string appBundle)
		{
			return this.SendInstorUnInstallMessage(appBundle, OperationCommandDictionary.Upgrade, null);
		}

        /// <summary>
        /// First opens a service socket through iDevice and calls the native transfer with the
        /// bundle path, closing the socket afterwards. It then sends the given command with
        /// ApplicationPath through the feedback loop. Only the boolean result reaches the caller;
        /// the error text is dropped.
        /// </summary>
        private bool SendInstorUnInstallMessage(string appBundle, string command, Dictionary<object, object> clientOptionsDict)
		{
			IntPtr serviceSocket = IntPtr.Zero;
			IntPtr serviceConnection = IntPtr.Zero;
			this.iDevice.StartServiceSocket("com.apple.itunes.lockdown.request_developer_mode_status", ref serviceSocket, ref serviceConnection);
			MobileDeviceNative.AMDeviceTransferApplication(serviceSocket, CFConverter.ToCFObject(appBundle), IntPtr.Zero, null, IntPtr.Zero);
			if (serviceSocket != IntPtr.Zero)
			{
				MobileDeviceNative.Closesocket(serviceSocket);
			}
			Dictionary<object, object> dictionary = new Dictionary<object, object>();
			dictionary.Add(CommonNodeKey.Command, command);
			dictionary.Add(OperationCommandDictionary.ApplicationPath, appBundle);
			if (clientOptionsDict != null)
			{
				dictionary.Add(string.Empty, clientOptionsDict);
			}
			string error = string.Empty;
			// The progress step is Install only when command equals the Install constant; any
			// other command is reported as Upgrade.
			return this.SendMessageWithFeedBackLoop(string.Format("Starting {0}...", command), (command == OperationCommandDictionary.Install) ? AppOperationStep.Install : AppOperationStep.Upgrade, dictionary, out error);
		}

		/// <summary>
		/// Uninstall identifies the app by bundle id, not by path. It returns the feedback-loop
		/// result and drops the error text.
		/// </summary>
		public bool UnistallApp(string bundleid)
		{
			Dictionary<object, object> dictionary = new Dictionary<object, object>();
			dictionary.Add(CommonNodeKey.Command, OperationCommandDictionary.Uninstall);
			dictionary.Add(OperationCommandDictionary.ApplicationIdentifier, bundleid);
			string empty = string.Empty;
			return this.SendMessageWithFeedBackLoop(string.Format("Uninstalling {0}...", bundleid), AppOperationStep.Uninstall, dictionary, out empty);
		}

		/// <summary>
		/// Native archive lookup. Connect, start session, look up, stop session and disconnect each
		/// run only when the step before returned 0, and teardown runs only for the steps that
		/// succeeded. Any failure returns null.
		/// </summary>
		public Dictionary<object, object> LookupApplicationArchives()
		{
			IntPtr zero = IntPtr.Zero;
			Dictionary<object, object> result = null;
			// sessionLock is reached through the type, so connect/session sequences are serialized
			// across all devices in the process.
			lock (iPhoneDevice.sessionLock)
			{
				if (MobileDeviceNative.AMDeviceConnect(this.iDevice.GetNativeHandle()) == 0)
				{
					if (MobileDeviceNative.AMDeviceStartSession(this.iDevice.GetNativeHandle()) == 0)
					{
						int num = MobileDeviceNative.AMDeviceLookupApplicationArchives(this.iDevice.GetNativeHandle(), IntPtr.Zero, ref zero);
						if (num == 0)
						{
							// The reply is converted first and released afterwards; the pointer
							// must not be used after Release.
							result = (CFConverter.FromCFObject(zero) as Dictionary<object, object>);
							if (zero != IntPtr.Zero)
							{
								CoreFoundationNativeMethods.Release(zero);
							}
						}
						MobileDeviceNative.AMDeviceStopSession(this.iDevice.GetNativeHandle());
					}
					MobileDeviceNative.AMDeviceDisconnect(this.iDevice.GetNativeHandle());
				}
			}
			return result;
		}

		/// <summary>
		/// Uses verbose false, which sends SkipUninstall true in the archive options.
		/// </summary>
		public bool ArchiveApplication(string bundleid, ArchiveMode mode)
		{
			return this.ArchiveReplacingExisting(bundleid, mode, false);
		}

		/// <summary>
		/// If "&lt;ApplicationArchivesFolder&gt;/&lt;bundleid&gt;.zip" exists on the media file
		/// system, the old archive is removed natively first. The removal's result is ignored and
		/// the archive is then made through the feedback loop.
		/// </summary>
		internal bool ArchiveReplacingExisting(string bundleid, ArchiveMode mode, bool verbose)
		{
			if (this.iDevice.MediaFileSystem.Exists(string.Format("{0}/{1}.zip", this.ApplicationArchivesFolder, bundleid)))
			{
				this.RemoveArchive(bundleid);
			}
			return this.ArchiveApp(bundleid, mode, verbose);
		}

		/// <summary>
		/// No MetaOptions and no ReturnAttributes are sent, so the device decides which attributes
		/// to return.
		/// </summary>
		public Dictionary<object, object> GetInstalledAppAllInfos(ApplicationType appType)
		{
			return this.GetInstalledAppFilterInfos(appType, null, null);
		}

		/// <summary>
		/// Limits the returned attributes to the bundle identifier and Genre.
		/// </summary>
		public Dictionary<object, object> GetAppGenres(ApplicationType appType)
		{
			return this.GetInstalledAppFilterInfos(appType, null, new List<string>
			{
				"CFBundleIdentifier",
				"Genre"
			});
		}

		/// <summary>
		/// Queries all app types for only the identifier and PurchaserDSID, then collects each
		/// distinct DSID string in the order first seen. It returns an empty list when the lookup
		/// fails or finds nothing.
		/// </summary>
		public List<string> GetAppDSIDS()
		{
			List<string> list = new List<string>();
			Dictionary<object, object> installedAppFilterInfos = this.GetInstalledAppFilterInfos(ApplicationType.Any, null, new List<string>
			{
				"CFBundleIdentifier",
				"PurchaserDSID"
			});
			if (installedAppFilterInfos != null && installedAppFilterInfos.Count > 0)
			{
				foreach (KeyValuePair<object, object> app in installedAppFilterInfos)
				{
					foreach (KeyValuePair<object, object> attribute in (app.Value as Dictionary<object, object>))
					{
						// Contains skips repeats, so two apps bought with the same DSID yield one
						// entry.
						if (attribute.Key.ToString() == "PurchaserDSID" && !list.Contains(attribute.Value.ToString()))
						{
							list.Add(attribute.Value.ToString());
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Passes no MetaOptions and never asks for iTunesMetadata.
		/// </summary>
		public Dictionary<object, object> GetInstalledAppCommonUseInfos(ApplicationType appType, bool containAppDiskUsage)
		{
			return this.GetInstalledAppCommonUseInfos(appType, null, containAppDiskUsage, false);
		}

		public Dictionary<object, object> GetInstalledAppCommonUseInfos(ApplicationType appType, bool containAppDiskUsage, bool containiTunesMetadata)
		{
			return this.GetInstalledAppCommonUseInfos(appType, null, containAppDiskUsage, containiTunesMetadata);
		}

		/// <summary>
		/// Builds a fixed return-attribute list, adjusted for the device version and the flags,
		/// while containAttributes passes through unchanged as MetaOptions.
		/// </summary>
		public Dictionary<object, object> GetInstalledAppCommonUseInfos(ApplicationType appType, List<string> containAttributes, bool containAppDiskUsage, bool containiTunesMetadata)
		{
			List<string> list = new List<string>();
			list.Add("ApplicationType");
			list.Add("CFBundleDisplayName");
			list.Add("CFBundleIdentifier");
			list.Add("PathForPublicStaged");
			list.Add("PathForAppStore");
			list.Add("PathForITunes");
			list.Add("Container");
			list.Add("Path");
			list.Add(OperationCommandDictionary.ApplicationType);
			list.Add("CFBundleShortVersionString");
			list.Add("Requires64BitSupport1");
			// These three attributes are requested only when VersionNumber is below 6000.
			if (this.iDevice.VersionNumber < 6000)
			{
				list.Add("DisplayOnHome");
				list.Add("DocumentType1");
				list.Add("OldSchoolSandboxContainerPath1");
			}
			list.Add("SupportedDevices");
			list.Add("SignedCompatibilitySHA21");
			list.Add("PurchaserDSID");
			// iTunesMetadata is requested only for ApplicationType.Any; with User, for example,
			// the flag is ignored.
			if (containiTunesMetadata && appType == ApplicationType.Any)
			{
				list.Add("iTunesMetadata");
			}
			// Disk usage attributes need VersionNumber 400 or more; below that containAppDiskUsage
			// has no effect.
			if (containAppDiskUsage && this.iDevice.VersionNumber >= 400)
			{
				list.Add("StaticDiskUsage");
				list.Add("DynamicDiskUsage");
			}
			return this.GetInstalledAppFilterInfos(appType, containAttributes, list);
		}

		/// <summary>
		/// Below VersionNumber 400 only CFBundleIdentifier is requested, so each entry carries no
		/// usage figures.
		/// </summary>
		public Dictionary<object, object> GetInstalledAppDiskUsage(ApplicationType appType)
		{
			List<string> list = new List<string>();
			list.Add("CFBundleIdentifier");
			if (this.iDevice.VersionNumber >= 400)
			{
				list.Add("StaticDiskUsage");
				list.Add("DynamicDiskUsage");
			}
			return this.GetInstalledAppFilterInfos(appType, null, list);
		}

		/// <summary>
		/// Turns the enum into the ApplicationType option, with unknown enum values falling back to
		/// User. Both lists are copied into object arrays for the request. A null list leaves its
		/// key out entirely, while an empty list sends an empty array.
		/// </summary>
		public Dictionary<object, object> GetInstalledAppFilterInfos(ApplicationType appType, List<string> containAttributes, List<string> returnAttributes)
		{
			Dictionary<object, object> dictionary = new Dictionary<object, object>();
			switch (appType)
			{
			case ApplicationType.User:
				dictionary.Add(OperationCommandDictionary.ApplicationType, OperationCommandDictionary.User);
				break;
			case ApplicationType.System:
				dictionary.Add(OperationCommandDictionary.ApplicationType, OperationCommandDictionary.System);
				break;
			case ApplicationType.Internal:
				dictionary.Add(OperationCommandDictionary.ApplicationType, OperationCommandDictionary.Internal);
				break;
			case ApplicationType.Any:
				dictionary.Add(OperationCommandDictionary.ApplicationType, OperationCommandDictionary.Any);
				break;
			default:
				dictionary.Add(OperationCommandDictionary.ApplicationType, OperationCommandDictionary.User);
				break;
			}
			if (containAttributes != null)
			{
				object[] containArray = new object[containAttributes.Count];
				for (int i = 0; i < containAttributes.Count; i++)
				{
					containArray[i] = containAttributes[i];
				}
				dictionary.Add(OperationCommandDictionary.MetaOptions, containArray);
			}
			if (returnAttributes != null)
			{
				object[] returnArray = new object[returnAttributes.Count];
				for (int j = 0; j < returnAttributes.Count; j++)
				{
					returnArray[j] = returnAttributes[j];
				}
				dictionary.Add(OperationCommandDictionary.ReturnAttributes, returnArray);
			}
			// Returns null when the native lookup or its session setup fails.
			return this.SendLookupApplicationsMessage(dictionary);
		}

		/// <summary>
		/// Uses the native removal on the service socket rather than the Remove command loop in
		/// RemoveArchitive.
		/// </summary>
		public bool RemoveArchive(string bundleid)
		{
			return this.RemoveArchiveDirect(bundleid);
		}

		/// <summary>
		/// Sends Remove for a bundle id through the feedback loop, reporting progress under the
		/// Restore step.
		/// </summary>
		private bool RemoveArchitive(string bundleid)
		{
			Dictionary<object, object> clientOptions = new Dictionary<object, object>
			{
				{
					CommonNodeKey.Command,
					OperationCommandDictionary.Remove
				},
				{
					OperationCommandDictionary.ApplicationIdentifier,
					bundleid
				}
			};
			string empty = string.Empty;
			return this.SendMessageWithFeedBackLoop(string.Format("Removing archive for {0}...", bundleid), AppOperationStep.Restore, clientOptions, out empty);
		}

        /// <summary>
        /// A forwarding handler is attached only for the install call and detached in finally, even
        /// on exceptions, so progress reaches the callback without leaving handlers behind. It
        /// returns 0 (None) on success. On failure it reconnects the media file system and maps
        /// errorMessage to an IPAOperationErrorType value, defaulting to UnknowError.
        /// </summary>
        private int HandleIPAPackage(string ipaPath, ZipEntryItem packageInfo, InstallationProxyCore.InstallIPAProgressCallBack installIPAProgressCallBack, out string errorMessage)
		{
			errorMessage = string.Empty;
			EventHandler<AppOperationProgressEventArgs> aoperationProgress = delegate(object sender, AppOperationProgressEventArgs e)
			{
				if (installIPAProgressCallBack != null)
				{
					installIPAProgressCallBack(e);
				}
			};
			// Added to the backing field directly, bypassing the event accessor's
			// compare-and-swap.
			this.appOperationProgress += aoperationProgress;
			bool flag = false;
			try
			{
				lock (lockerSendAppBinary)
				{
					flag = this.InstallPackage(ipaPath, null, out errorMessage);
				}
			}
            finally
            {
                this.appOperationProgress -= aoperationProgress;
            }
            IPAOperationErrorType valueOrDefault = IPAOperationErrorType.UnknowError;
			if (flag)
			{
				valueOrDefault = IPAOperationErrorType.None;
				// Checked packages get the helper's extra install step under the second lock. Its
				// outcome does not change the result, which stays None.
				if (packageInfo.GetIsChecked())
				{
					lock (lockerHandleIPA)
					{
						EventHandler<AppOperationProgressEventArgs> packageProgress = delegate(object sender, AppOperationProgressEventArgs e)
						{
							if (installIPAProgressCallBack != null)
							{
								installIPAProgressCallBack(e);
							}
						};
						IPAPackageHelper.InstallPackageWithAppProgress(packageInfo.GetFileName(), packageInfo, this.iDevice, packageProgress);
					}
				}
            }
			else
			{
				((FileSystemBase)this.iDevice.MediaFileSystem).Reconnect();
				if (!string.IsNullOrEmpty(errorMessage))
				{
					try
					{
						// Case-insensitive name match: text equal to a member name in any case
						// yields that member, and a numeric string yields that number. Any other
						// text throws, the exception is swallowed, and UnknowError stays.
						valueOrDefault = (IPAOperationErrorType)Enum.Parse(typeof(IPAOperationErrorType), errorMessage, true);
					}
					catch (Exception)
					{
					}
				}
			}
			return (int)valueOrDefault;
		}

		/// <summary>
		/// Throws for connect modes other than USB or None. A nonzero compatibility code is
		/// returned at once with its message. Otherwise the transfer route is chosen by file size,
		/// with network streaming as the fallback.
		/// </summary>
		public int InstallIPA(string ipaPath, InstallationProxyCore.InstallIPAProgressCallBack installIPAProgressCallBack, out string errorMsg)
		{
			errorMsg = string.Empty;
			if (this.iDevice.ConnectMode != ConnectMode.USB && this.iDevice.ConnectMode != ConnectMode.None)
			{
				throw new InvalidOperationException("Not supported Application operation implementions.\r\nPlease refer to client library documentation for details.");
			}
			int num = 0;
			ZipEntryItem ipaPackageInfo = IPAPackageHelper.ReadPackageInfo(ipaPath);
			num = this.CheckIpaCompatibility(ipaPackageInfo.GetProperties(), out errorMsg);
			if (num == 0)
			{
				FileInfo fileInfo = new FileInfo(ipaPath);
				try
				{
					// With the 10485760-byte threshold, a 5,000,000-byte file streams first and a
					// 20,000,000-byte file goes through staging. A nonzero result from either
					// route then triggers one more network attempt, so a failed network attempt is
					// repeated once.
					if (fileInfo.Length < 10485760L)
					{
                        num = this.InstallIPAOverNetWork(ipaPackageInfo, fileInfo.Length, installIPAProgressCallBack, out errorMsg);
					}
					else
					{
						num = this.InstallIPAOverStaging(ipaPackageInfo, installIPAProgressCallBack, out errorMsg);
					}
					if (num != 0)
					{
                        num = this.InstallIPAOverNetWork(ipaPackageInfo, fileInfo.Length, installIPAProgressCallBack, out errorMsg);
                    }
				}
				catch (Exception)
				{
                    // Any exception from the first attempt, including reading the file length,
                    // leads to a network attempt; exceptions from this attempt are not caught
                    // here.
                    num = this.InstallIPAOverNetWork(ipaPackageInfo, fileInfo.Length, installIPAProgressCallBack, out errorMsg);
                }
			}
			return num;
		}

		/// <summary>
		/// Native progress callback for AMDeviceSecureTransferPath. callbackPointer is the function
		/// pointer passed to that call, turned back into the caller's delegate. Only a
		/// PercentComplete that differs from the last reported one is forwarded.
		/// </summary>
		private void SecureTransferProgressCallback(IntPtr context, IntPtr callbackPointer)
		{
			if (context != IntPtr.Zero)
			{
				Dictionary<object, object> dictionary = (Dictionary<object, object>)CFConverter.FromCFObject(context);
				if (dictionary.ContainsKey("PercentComplete"))
				{
					// int.Parse throws on text that is not an integer.
					int num = int.Parse(dictionary["PercentComplete"].ToString());
					if (num != this.transferOperationProcessArgs.Percentage && callbackPointer != IntPtr.Zero)
					{
						InstallationProxyCore.InstallIPAProgressCallBack installIPAProgressCallBack = (InstallationProxyCore.InstallIPAProgressCallBack)Marshal.GetDelegateForFunctionPointer(callbackPointer, typeof(InstallationProxyCore.InstallIPAProgressCallBack));
						if (installIPAProgressCallBack != null)
						{
							this.transferOperationProcessArgs.CurrentOperationStep = AppOperationStep.Transfer;
							this.transferOperationProcessArgs.Status = AppOperationStatus.Running;
							this.transferOperationProcessArgs.Percentage = num;
							installIPAProgressCallBack(this.transferOperationProcessArgs);
						}
					}
				}
			}
		}

        /// <summary>
        /// Reconnects the media file system, then lets the helper copy the package. The helper
        /// replaces packageInfo and returns the remote path, which HandleIPAPackage installs from.
        /// On a failed transfer it deletes that path recursively and returns -1, leaving
        /// errorMessage empty.
        /// </summary>
        private int InstallIPAOverStaging(ZipEntryItem packageInfo, InstallationProxyCore.InstallIPAProgressCallBack installIPAProgressCallBack, out string errorMessage)
        {
            errorMessage = string.Empty;
            ((FileSystemBase)this.iDevice.MediaFileSystem).Reconnect();
            string remotePath = string.Empty;
            EventHandler<AppOperationProgressEventArgs> stagingProgress = delegate(object sender, AppOperationProgressEventArgs e)
            {
                if (installIPAProgressCallBack != null)
                {
                    installIPAProgressCallBack(e);
                }
            };
            if (IPAPackageHelper.TransferPackageToDevice(packageInfo.GetFileName(), this.iDevice, null, null, stagingProgress, out packageInfo, out remotePath))
            {
                return this.HandleIPAPackage(remotePath, packageInfo, installIPAProgressCallBack, out errorMessage);
            }
            this.iDevice.MediaFileSystem.DeleteDirectory(remotePath, true);
            return -1;
        }

        /// <summary>
        /// Native secure transfer with progress through SecureTransferProgressCallback. The CF URL
        /// for the local file is released after the call. A nonzero code is translated into
        /// errorMessage, the assumed remote file is deleted and the native code is returned.
        /// </summary>
        private int InstallIPAOverAFCFileStream(ZipEntryItem packageInfo, InstallationProxyCore.InstallIPAProgressCallBack installIPAProgressCallBack, out string errorMessage)
		{
			errorMessage = string.Empty;
			((FileSystemBase)this.iDevice.MediaFileSystem).Reconnect();
			IntPtr intPtr = CFConverter.ToCFUrl(packageInfo.GetFileName());
			IntPtr functionPointerForDelegate = Marshal.GetFunctionPointerForDelegate(installIPAProgressCallBack);
			int num = MobileDeviceNative.AMDeviceSecureTransferPath(this.iDevice.AFCHandle, this.iDevice.GetNativeHandle(), intPtr, IntPtr.Zero, new ApplicationOptions(this.SecureTransferProgressCallback), functionPointerForDelegate);
			if (intPtr != IntPtr.Zero)
			{
				CoreFoundationNativeMethods.Release(intPtr);
			}
			// Remote path built from the local file name, for example a local "C:\pkgs\Foo.ipa"
			// maps to "/iTunes_Control/iTunes/Foo.ipa".
			string text = "/iTunes_Control/iTunes/" + Path.GetFileName(packageInfo.GetFileName());
			if (num != 0)
			{
				errorMessage = MobileDeviceNative.GetErrorText(num);
				errorMessage = this.iDevice.TranslateInstallError(errorMessage, num);
				this.iDevice.MediaFileSystem.DeleteDirectory(text, true);
				return num;
			}
            return this.HandleIPAPackage(text, packageInfo, installIPAProgressCallBack, out errorMessage);
		}

        /// <summary>
        /// Streams the local file into a randomly named .ipa under /iTunes_Control/iTunes/ in
        /// 1,048,576-byte chunks, reporting progress about every 1%, and then installs it. An
        /// exception during copy or install deletes the remote file and returns -1.
        /// </summary>
        private int InstallIPAOverNetWork(ZipEntryItem packageInfo, double packageLength, InstallationProxyCore.InstallIPAProgressCallBack installIPAProgressCallBack, out string errorMessage)
        {
            errorMessage = string.Empty;
            ((FileSystemBase)this.iDevice.MediaFileSystem).Reconnect();
            string fileName = IPAPackageHelper.GenerateRandomFolderName() + ".ipa";
            string remoteDirectory = "/iTunes_Control/iTunes/";
            string remotePath = remoteDirectory + fileName;
            if (!this.iDevice.MediaFileSystem.Exists(remoteDirectory))
            {
                this.iDevice.MediaFileSystem.CreateDirectory(remoteDirectory);
            }
            int bufferLength = 1048576;
            byte[] buffer = new byte[bufferLength];
            AppOperationProgressEventArgs appOperationProgressEventArgs = new AppOperationProgressEventArgs();
            appOperationProgressEventArgs.Status = AppOperationStatus.Running;
            appOperationProgressEventArgs.CurrentOperationStep = AppOperationStep.Transfer;
            double transferred = 0.0;
            double lastReported = 0.0;
            int result;
            try
            {
                using (Stream localStream = File.OpenRead(packageInfo.GetFileName()))
                {
                    using (Stream deviceStream = DeviceFileStream.OpenWrite(this.iDevice.MediaFileSystem, remotePath))
                    {
                        // The copy ends when Read returns 0 at end of file, or earlier once the
                        // media file system no longer reports a connection.
                        while (this.iDevice.MediaFileSystem.IsConnected)
                        {
                            int readCount = localStream.Read(buffer, 0, bufferLength);
                            if (readCount <= 0)
                            {
                                break;
                            }
                            deviceStream.Write(buffer, 0, readCount);
                            transferred += readCount;
                            // Example: packageLength 25,000,000. After the first chunk the
                            // fraction is about 0.042, at least 0.01 above 0, so Percentage 4 is
                            // reported. For a 209,715,200-byte file each chunk adds 0.005, so a
                            // report comes every second chunk.
                            double fraction = transferred / packageLength;
                            if (fraction - lastReported >= 0.01)
                            {
                                lastReported = fraction;
                                if (installIPAProgressCallBack != null)
                                {
                                    if (appOperationProgressEventArgs.Percentage <= 100)
                                    {
                                        appOperationProgressEventArgs.Percentage = (int)(fraction * 100.0);
                                    }
                                    installIPAProgressCallBack(appOperationProgressEventArgs);
                                }
                            }
                        }
                    }
                }
                result = this.HandleIPAPackage(remotePath, packageInfo, installIPAProgressCallBack, out errorMessage);
            }
            catch (Exception)
            {
                this.iDevice.MediaFileSystem.DeleteFile(remotePath);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Starts only when not already started. A failed start leaves the flag false, so the next
        /// call tries again.
        /// </summary>
        private bool StartInstlasService()
		{
			if (!this.hasStartInstlas)
			{
				this.hasStartInstlas = base.StartService();
			}
			return this.hasStartInstlas;
		}

		/// <summary>
		/// Closes and clears the flag only when VersionNumber is below 5000; at higher versions the
		/// connection stays open across operations.
		/// </summary>
		private void CloseInstlasService()
		{
			if (this.iDevice.VersionNumber < 5000)
			{
				base.CloseService();
				this.hasStartInstlas = false;
			}
		}

        /// <summary>
        /// Maps the mode to an ArchiveOptions string, treating Unknow as All, while any other enum
        /// value sends an empty string. SkipUninstall is the inverse of verbose. The request goes
        /// through the feedback loop with these options nested under ClientOptions.
        /// </summary>
        private bool ArchiveApp(string appBundle, ArchiveMode mode, bool verbose)
		{
			string empty = string.Empty;
			switch (mode)
			{
			case ArchiveMode.All:
				empty = OperationCommandDictionary.ClientOptionsArchiveAppAll;
				break;
			case ArchiveMode.DocumentsOnly:
				empty = OperationCommandDictionary.ClientOptionsArchiveAppDocumentOnly;
				break;
			case ArchiveMode.ApplicationOnly:
				empty = OperationCommandDictionary.ClientOptionsArchiveAppOnly;
				break;
			case ArchiveMode.Unknow:
				empty = OperationCommandDictionary.ClientOptionsArchiveAppAll;
				break;
			}
			Dictionary<object, object> clientOptions = new Dictionary<object, object>
            {
                {
                    CommonNodeKey.Command,
                    OperationCommandDictionary.Archive
                },
                {
                    OperationCommandDictionary.ApplicationIdentifier,
                    appBundle
                },
                {
                    OperationCommandDictionary.ClientOptions,
                    new Dictionary<object, object>
			        {
				        {
					        OperationCommandDictionary.ArchiveOptions,
					        empty
				        },
				        {
					        OperationCommandDictionary.SkipUninstall,
					        !verbose
				        }
			        }
                }
            };
			string error = string.Empty;
			return this.SendMessageWithFeedBackLoop(string.Format("Starting Archive of {0}...", appBundle), AppOperationStep.Archive, clientOptions, out error);
		}

        /// <summary>
        /// Sends Restore for a bundle id; progress is reported under the RemoveArchive step.
        /// </summary>
        private bool RestoreApp(string appBundle)
		{
			Dictionary<object, object> clientOptions = new Dictionary<object, object>
			{
				{
					CommonNodeKey.Command,
					OperationCommandDictionary.Restore
				},
				{
					OperationCommandDictionary.ApplicationIdentifier,
					appBundle
				}
			};
			string error;
			return this.SendMessageWithFeedBackLoop(string.Format("Starting Restore of {0}...", appBundle), AppOperationStep.RemoveArchive, clientOptions, out error);
		}

        /// <summary>
        /// Sends CheckCapabilitiesMatch and collects each CapabilitiesList entry keyed by its
        /// CFBundleIdentifier. The loop repeats only after some reply has said Continue, until a
        /// Complete status, an Error, or a null reply. A first reply with any other status ends it
        /// after one pass.
        /// </summary>
        private Dictionary<object, object> BuildIntialOperationDictionary(Dictionary<object, object> clientOptions)
		{
			Dictionary<object, object> request = new Dictionary<object, object>();
			request.Add(CommonNodeKey.Command, OperationCommandDictionary.CheckCapabilitiesMatch);
			if (clientOptions != null)
			{
				request.Add(OperationCommandDictionary.ClientOptions, clientOptions);
			}
			this.StartInstlasService();
			Dictionary<object, object> capabilities = new Dictionary<object, object>();
			if (this.SendPropertyList(request))
			{
				bool continuing = false;
				do
				{
					Dictionary<object, object> reply = this.ReceiveMessage() as Dictionary<object, object>;
					if (reply == null)
					{
						this.hasStartInstlas = false;
						this.CloseService();
						break;
					}
					if (reply.ContainsKey("Error"))
					{
						break;
					}
					if (reply.ContainsKey(ReplyDictionaryKey.CapabilitiesSize))
					{
						ulong capabilitiesSize = 0uL;
						if (ulong.TryParse(reply[ReplyDictionaryKey.CapabilitiesSize].ToString(), out capabilitiesSize) && capabilitiesSize > 0uL && reply.ContainsKey(ReplyDictionaryKey.CapabilitiesList))
						{
							// Every list element is cast to a dictionary, and the same identifier
							// arriving twice makes Dictionary.Add throw ArgumentException. Neither
							// exception is caught in this method.
							foreach (Dictionary<object, object> capability in reply[ReplyDictionaryKey.CapabilitiesList] as object[])
							{
								if (capability.ContainsKey("CFBundleIdentifier"))
								{
									capabilities.Add(capability["CFBundleIdentifier"], capability);
								}
							}
						}
					}
					if (reply.ContainsKey(ReplyDictionaryKey.Status))
					{
						if (reply[ReplyDictionaryKey.Status].ToString() == "Continue")
						{
							continuing = true;
						}
						else if (reply[ReplyDictionaryKey.Status].ToString() == ReplyDictionaryKey.Complete)
						{
							break;
						}
					}
				}
				while (continuing);
			}
			this.CloseInstlasService();
			return capabilities;
		}

        /// <summary>
        /// Raises a Start event, even when the service did not start, then sends the request and
        /// reads replies until a null reply, an Error, or a status containing Complete. Each reply
        /// is raised as a Running event before it is checked, and a final Completed or Failed event
        /// follows. Exceptions become false and are traced.
        /// </summary>
        private bool SendMessageWithFeedBackLoop(string message, AppOperationStep step, Dictionary<object, object> msgDict, out string error)
		{
			bool result = false;
			error = string.Empty;
			// Locking on the instance keeps two request/reply loops from interleaving on the same
			// connection.
			lock (this)
			{
				try
				{
					result = this.StartInstlasService();
					AppOperationProgressEventArgs args = new AppOperationProgressEventArgs();
					args.Message = message;
					args.CurrentOperationStep = step;
					args.Status = AppOperationStatus.Start;
					args.VerboseMessage = msgDict;
					this.OnOperationProgress(args);
					if (result)
					{
						// The assignment is deliberate: result records whether the send succeeded
						// before any reply is read.
						if (result = this.SendPropertyList(msgDict))
						{
							while (true)
							{
								Dictionary<object, object> dictionary = (this.ReceiveMessage() as Dictionary<object, object>);
								if (dictionary == null)
								{
									this.hasStartInstlas = false;
									this.CloseService();
									// A null reply counts as a lost connection, so the service is
									// closed and the flag cleared, which makes the next call
									// reopen it.
									error = (args.Message = "Connection failed to the instlas service.");
									result = false;
									break;
								}
								this.FillProgressParameters(args, dictionary);
								this.OnOperationProgress(args);
								if (dictionary.ContainsKey("Error"))
								{
									args.Message = dictionary["Error"].ToString();
									error = args.Message;
									result = false;
									break;
								}
								// A substring match, so any status text containing the Complete
								// constant ends the loop as a success.
								if (dictionary.ContainsKey(ReplyDictionaryKey.Status) && dictionary[ReplyDictionaryKey.Status].ToString().Contains(ReplyDictionaryKey.Complete))
								{
									result = true;
									// Set after that reply's progress event was raised, so only
									// the final Completed event carries 100.
									args.Percentage = 100;
									break;
								}
							}
						}
					}
					// The final event reuses args, so its Message is the last status, the error
					// text, or the connection-failure text.
					args.Status = (result ? AppOperationStatus.Completed : AppOperationStatus.Failed);
					this.OnOperationProgress(args);
				}
				catch (Exception ex)
				{
					// After an exception the connection state is unknown, so the flag is cleared
					// to force a restart, and the operation counts as failed.
					this.hasStartInstlas = false;
					result = false;
					Trace.WriteLine(string.Format("Error {0}", ex.Message));
				}
				finally
				{
					this.CloseInstlasService();
				}
			}
			return result;
		}

        /// <summary>
        /// Overwrites Message with the status when present and Percentage only when it parses as an
        /// integer. Status is always set to Running, replacing the initial Start, and the raw reply
        /// is attached.
        /// </summary>
        private void FillProgressParameters(AppOperationProgressEventArgs progressArgs, Dictionary<object, object> replyObject)
		{
			if (replyObject.ContainsKey(ReplyDictionaryKey.Status))
			{
				progressArgs.Message = replyObject[ReplyDictionaryKey.Status].ToString();
			}
			if (replyObject.ContainsKey("PercentComplete"))
			{
				int percentage = 0;
				if (int.TryParse(replyObject["PercentComplete"].ToString(), out percentage))
				{
					progressArgs.Percentage = percentage;
				}
			}
			progressArgs.Status = AppOperationStatus.Running;
			progressArgs.VerboseMessage = replyObject;
		}

		private bool IsDevelopModeEnabled(Dictionary<object, object> capabilities)
		{
			return false;
		}

        /// <summary>
        /// Native archive on the open service socket, reporting progress through
        /// ArchiveProgressCallbackMethod. A nonzero result removes any archive for the bundle
        /// through RemoveArchive, which reuses the still-open service. The service is closed in
        /// finally.
        /// </summary>
        private bool ArchiveAppDirect(string bundleid, ArchiveMode mode, bool verbose)
		{
			bool result = false;
			if (this.StartInstlasService())
			{
				string str = string.Empty;
				switch (mode)
				{
				case ArchiveMode.All:
					str = OperationCommandDictionary.ClientOptionsArchiveAppAll;
					break;
				case ArchiveMode.DocumentsOnly:
					str = OperationCommandDictionary.ClientOptionsArchiveAppDocumentOnly;
					break;
				case ArchiveMode.ApplicationOnly:
					str = OperationCommandDictionary.ClientOptionsArchiveAppOnly;
					break;
				case ArchiveMode.Unknow:
					str = OperationCommandDictionary.ClientOptionsArchiveAppAll;
					break;
				}
				ApplicationOptions callback = new ApplicationOptions(this.ArchiveProgressCallbackMethod);
				Dictionary<object, object> value = new Dictionary<object, object>
				{
					{
						OperationCommandDictionary.ArchiveOptions,
						str
					},
					{
						OperationCommandDictionary.SkipUninstall,
						!verbose
					}
				};
                try
				{
					int num = MobileDeviceNative.AMDeviceArchiveApplication(ServiceSocketHandle, CFConverter.ToCFObject(bundleid), CFConverter.ToCFObject(value), callback, IntPtr.Zero);
					if (num == 0)
					{
						result = true;
					}
					else
					{
						// A single result code skips the trace line; the archive removal still
						// happens for it.
						if (num != -402653094)
						{
							Trace.WriteLine(string.Format("Archive app error {0}", MobileDeviceNative.GetErrorMessage(num)));
						}
						this.RemoveArchive(bundleid);
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.Message);
				}
				finally
				{
					this.CloseInstlasService();
				}
			}
			return result;
		}

        /// <summary>
        /// Native archive removal on the open service socket with progress through
        /// RemoveArchiveProgressCallBackMethod. The CF bundle id is released right after the call.
        /// A nonzero code is traced and gives false.
        /// </summary>
        private bool RemoveArchiveDirect(string bundleid)
		{
			bool result = false;
			if (this.StartInstlasService())
			{
				ApplicationOptions callback = new ApplicationOptions(this.RemoveArchiveProgressCallBackMethod);
				try
				{
					IntPtr cfBundleId = CFConverter.ToCFObject(bundleid);
					int num = MobileDeviceNative.AMDeviceRemoveApplicationArchive(ServiceSocketHandle, cfBundleId, IntPtr.Zero, callback, IntPtr.Zero);
					CoreFoundationNativeMethods.Release(cfBundleId);
					if (num == 0)
					{
						result = true;
					}
					else
					{
						Trace.WriteLine(string.Format("Remove archive error: {0}", num));
					}
				}
				catch (Exception ex2)
				{
					Trace.WriteLine(ex2.Message);
				}
				finally
				{
					this.CloseInstlasService();
				}
			}
			return result;
		}

        /// <summary>
        /// The options are converted to CF before taking the lock and released after it, so the
        /// lock covers only the native session. Both CF objects are released on every path that
        /// created them. The result is null when any step fails.
        /// </summary>
        private Dictionary<object, object> SendLookupApplicationsMessage(Dictionary<object, object> clientOptions)
		{
			IntPtr cfReply = IntPtr.Zero;
			IntPtr cfOptions = CFConverter.ToCFObject(clientOptions);
			Dictionary<object, object> result = null;
			lock (iPhoneDevice.sessionLock)
			{
				if (MobileDeviceNative.AMDeviceConnect(this.iDevice.GetNativeHandle()) == 0)
				{
					if (MobileDeviceNative.AMDeviceStartSession(this.iDevice.GetNativeHandle()) == 0)
					{
						int num = MobileDeviceNative.AMDeviceLookupApplications(this.iDevice.GetNativeHandle(), cfOptions, ref cfReply);
						if (num == 0)
						{
							// A direct cast, so a reply that converts to something other than a
							// dictionary throws here.
							result = (Dictionary<object, object>)CFConverter.FromCFObject(cfReply);
						}
						MobileDeviceNative.AMDeviceStopSession(this.iDevice.GetNativeHandle());
					}
					MobileDeviceNative.AMDeviceDisconnect(this.iDevice.GetNativeHandle());
				}
			}
			if (cfOptions != IntPtr.Zero)
			{
				CoreFoundationNativeMethods.Release(cfOptions);
				cfOptions = IntPtr.Zero;
			}
			if (cfReply != IntPtr.Zero)
			{
				CoreFoundationNativeMethods.Release(cfReply);
				cfReply = IntPtr.Zero;
			}
			return result;
		}

		/// <summary>
		/// Single-argument callback form: info is parsed as the progress dictionary under the
		/// Transfer step.
		/// </summary>
		private void TransferProgressCallbackMethod(IntPtr info)
		{
			this.ProgressCallbackMethod(info, IntPtr.Zero, AppOperationStep.Transfer);
		}

        /// <summary>
        /// The native callback's first argument is what gets parsed as the progress dictionary; the
        /// second is passed along but ProgressCallbackMethod does not read it.
        /// </summary>
        private void ArchiveProgressCallbackMethod(IntPtr context, IntPtr info_dict)
        {
            this.ProgressCallbackMethod(context, info_dict, AppOperationStep.Archive);
        }

        private void RemoveArchiveProgressCallBackMethod(IntPtr context, IntPtr info_dict)
        {
            this.ProgressCallbackMethod(context, info_dict, AppOperationStep.RemoveArchive);
        }

        /// <summary>
        /// Builds a fresh args object per callback. Error marks Failed, and a status containing
        /// Complete marks Completed with 100, which overrides Failed when both appear. Status text
        /// then replaces the error as Message, and PercentComplete replaces the 100 when it parses.
        /// Anything not finished is Running.
        /// </summary>
        private void ProgressCallbackMethod(IntPtr info, IntPtr context, AppOperationStep step)
        {
            if (info != IntPtr.Zero)
            {
                Dictionary<object, object> dictionary = (Dictionary<object, object>)CFConverter.FromCFObject(info);
                if (dictionary != null)
                {
                    AppOperationProgressEventArgs args = new AppOperationProgressEventArgs();
                    args.CurrentOperationStep = step;
                    if (dictionary.ContainsKey("Error"))
                    {
                        args.Message = dictionary["Error"].ToString();
                        args.Status = AppOperationStatus.Failed;
                    }
                    if (dictionary.ContainsKey(ReplyDictionaryKey.Status) && dictionary[ReplyDictionaryKey.Status].ToString().Contains(ReplyDictionaryKey.Complete))
                    {
                        args.Percentage = 100;
                        args.Status = AppOperationStatus.Completed;
                    }
                    if (dictionary.ContainsKey(ReplyDictionaryKey.Status))
                    {
                        args.Message = dictionary[ReplyDictionaryKey.Status].ToString();
                    }
                    if (dictionary.ContainsKey("PercentComplete"))
                    {
                        int percentage = 0;
                        if (int.TryParse(dictionary["PercentComplete"].ToString(), out percentage))
                        {
                            args.Percentage = percentage;
                        }
                    }
                    if (args.Status != AppOperationStatus.Completed && args.Status != AppOperationStatus.Failed)
                    {
                        args.Status = AppOperationStatus.Running;
                    }
                    args.VerboseMessage = dictionary;
                    this.OnOperationProgress(args);
                }
            }
        }

        /// <summary>
        /// Returns 0 when the package fits the device, or when any check throws, such as a version
        /// string that System.Version cannot parse. Otherwise it returns one of two fixed nonzero
        /// codes with a message.
        /// </summary>
        internal int CheckIpaCompatibility(Dictionary<object, object> ipaInfos, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                if (ipaInfos.ContainsKey("MinimumOSVersion"))
                {
                    string minimumOSVersion = ipaInfos["MinimumOSVersion"] as string;
                    Version minimumVersion = new Version(minimumOSVersion);
                    Version deviceVersion = new Version(this.iDevice.Version);
                    // Version comparison: "7.0" against a device at "6.1.3" fails, and "7.0"
                    // against "7.0.1" passes because an undefined build component counts as lower.
                    if (minimumVersion > deviceVersion)
                    {
                        errorMessage = string.Format("This IPA file can not be used for within the current device,require operating system {0}.", minimumOSVersion);
                        return -402653124;
                    }
                }
                if (ipaInfos.ContainsKey("SupportedDevices"))
                {
                    // SupportedDevices may be a list or a single value. A single nonzero or
                    // non-integer value is wrapped in a list, while a single 0 gives an empty
                    // list.
                    IList<object> list = ipaInfos["SupportedDevices"] as IList<object>;
                    if (list == null)
                    {
                        list = new List<object>();
                        int? family = ipaInfos["SupportedDevices"] as int?;
                        if (family.GetValueOrDefault() != 0 || !family.HasValue)
                        {
                            list.Add(family);
                        }
                    }
                    // The family check applies only to device types containing iPhone or iPod;
                    // other device types pass whatever the list holds.
                    if (!list.Contains(1) && (this.iDevice.DeviceType.Contains("iPhone") || this.iDevice.DeviceType.Contains("iPod")))
                    {
                        string families = string.Empty;
                        // Example: a list of [2, 3] yields "iPad,iPod". Values outside 1–3 add no
                        // name, and a null element throws while unboxing, which the catch turns
                        // into 0.
                        foreach (int family in list)
                        {
                            switch (family)
                            {
                            case 1:
                                if (!string.IsNullOrEmpty(families))
                                {
                                    families += ',';
                                }
                                families += "iPhone";
                                break;
                            case 2:
                                if (!string.IsNullOrEmpty(families))
                                {
                                    families += ',';
                                }
                                families += "iPad";
                                break;
                            case 3:
                                if (!string.IsNullOrEmpty(families))
                                {
                                    families += ',';
                                }
                                families += "iPod";
                                break;
                            }
                        }
                        errorMessage = string.Format("This IPA file can not be used for within the current {1},require hardware {0}.", families, this.iDevice.DeviceTypeText);
                        return -402653056;
                    }
                }
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// Closes the service at every version, unlike CloseInstlasService, and clears the flag so
        /// any later call reopens it.
        /// </summary>
        public void Dispose()
        {
            this.hasStartInstlas = false;
            this.CloseService();
        }
    }
}
