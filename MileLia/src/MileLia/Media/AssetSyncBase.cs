/*
 * Base class that runs one sync session with a device. SyncData stores the data class, metadata
 * plist and asset list under a lock shared by every instance, then passes this object to the
 * backup client's DoSync. TransferAsset, WriteMetadataFile, WriteConvertedMetadata and
 * FindManifest read that stored state, so they depend on SyncData having run first. Progress is
 * reported through SyncProgress using one reused event-args object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MileLia.CFLib;
using System.Runtime.InteropServices;
using MileLia.EventHandler;
using DeviceIo;
using Tuning;

namespace MileLia.Media
{
	/// <summary>
	/// 媒体文件同步基类
	/// </summary>
	public abstract class AssetSyncBase
	{
		/// <summary>
		/// 产生同步进度事件
		/// </summary>
		public event EventHandler<ATCSyncProgressEventArgs> SyncProgress;
		/// <summary>
		/// 获取设备
		/// </summary>
		protected iPhoneDevice Device
		{
			get;
			private set;
		}
		/// <summary>
		/// Metadata plist stored by SyncData and serialized by both metadata writers; it stays null
		/// until SyncData runs.
		/// </summary>
		private object objMetaData = null;
		/// <summary>
		/// Manifests stored by SyncData and searched by FindManifest; null before any sync and
		/// after SyncWithoutData.
		/// </summary>
		private List<AssetManifest> assetList = null;
		/// <summary>
		/// Data class of the current sync, None until SyncData sets it; it picks the device paths
		/// for metadata and asset files.
		/// </summary>
		private DataClass _syncDataClass;

		/// <summary>
		/// 获取当前同步数据类类型
		/// </summary>
		/// <returns></returns>
		internal DataClass GetCurrentDataClass()
		{
			return _syncDataClass;
		}
		/// <summary>
		/// 关于进度信息
		/// </summary>
		private ATCSyncProgressEventArgs progressArgs;
		/// <summary>
		/// 指示iTunes当前是否在进行同步
		/// </summary>
		/// <returns>True:正在同步, False:不在同步</returns>
		public bool IsSyncing
		{
			get
			{
				return this.Device.GetBackupClient().IsOverallSyncing();
			}
		}
		/// <summary>
		/// 获取phone上保存乐曲封面的路径
		/// </summary>
		protected string ArtworkFolderOnDevice
		{
			get;
			private set;
		}

		/// <summary>
		/// 传输回调
		/// </summary>
		private ProgressCallback _callback;
		/// <summary>
		/// 传输进度选项
		/// </summary>
		private ProcessingOptions _transferOptions;
		/// <summary>
		/// 构造函数。
		/// </summary>
		/// <param name="device">iPhone设备对象</param>
		internal AssetSyncBase(iPhoneDevice device)
		{
			// One args object is reused for every event, so handlers see its values change between
			// calls and must copy any they want to keep.
			this.progressArgs = new ATCSyncProgressEventArgs();
			this.progressArgs.Status = SyncStatus.TransferringFiles;
			this._transferOptions = new ProcessingOptions();
			_syncDataClass = DataClass.None;
			Device = device;
		}

		/// <summary>
		/// 发送同步状态通知
		/// </summary>
		/// <param name="args"></param>
		protected void OnSyncProgress(ATCSyncProgressEventArgs args)
		{
			if(SyncProgress != null)
				SyncProgress(this, args);
		}

		/// <summary>
		/// 写Info.plist文件。
		/// </summary>
		/// <param name="dataClassAnchor"></param>
		/// <returns><b>True</b>：成功;<br/><b>False</b>：失败</returns>
		internal virtual bool WriteMetadataFile(int dataClassAnchor)
		{
			string infoFileName = string.Empty;
			DataClass syncDataClass = GetCurrentDataClass();
			// Ringtone and VoiceMemo share one file name, and any class without its own case, None
			// included, falls into the Media name. With an anchor of 26, X10 formats it as
			// 000000001A, giving /Media/Sync_000000001A.plist.
			switch(syncDataClass)
			{
				case DataClass.Ringtone:
				case DataClass.VoiceMemo:
					infoFileName = string.Format("/Media/Ringtones/Sync_{0}.plist", dataClassAnchor.ToString("X10"));
					break;
				case DataClass.Book:
					infoFileName = "/Media/Books/Sync.plist";
					break;
				case DataClass.Application:
					infoFileName = "/iTunes_Control/Sync/Applications";
					break;
				case DataClass.Photo:
					infoFileName = "/PhotoData/Sync/Info.plist";
					break;
				default:
				case DataClass.Media:
					infoFileName = string.Format("/Media/Sync_{0}.plist", dataClassAnchor.ToString("X10"));
					break;
			}
			// The parent directory is the text before the last slash, e.g. /Media/Books for
			// /Media/Books/Sync.plist. It is created outside the try, so a failure there
			// propagates instead of returning false.
			int route=infoFileName.LastIndexOf('/');
			string strDeviceDir = infoFileName.Substring(0,route);

			if (!Device.MediaFileSystem.Exists(strDeviceDir))
			{
				Device.MediaFileSystem.CreateDirectory(strDeviceDir);
			}

			bool result = false;
			try
			{
				// When the device is disconnected nothing is written and false is returned.
				if(Device.IsConnected)
				{
					var stream = DeviceFileStream.OpenWrite(Device.MediaFileSystem, infoFileName);
					try
					{
						// Sync Generation is overwritten with the anchor only when the metadata is
						// a dictionary that already has that key; the key is never added.
						if (this.objMetaData is Dictionary<object, object> && ((Dictionary<object, object>)this.objMetaData).ContainsKey("Sync Generation"))
						{
							((Dictionary<object, object>)this.objMetaData)["Sync Generation"] = dataClassAnchor;
						}
						byte[] buffer = CFConverter.GetBinaryFormatPropertyListBytes(this.objMetaData);
						// A null serialized buffer leaves result false, so success means only that
						// bytes were written.
						if (buffer != null)
						{
							stream.Write(buffer, 0, buffer.Length);
							result = true;
						}
					}
					finally
					{
						if (stream != null)
						{
							stream.Dispose();
						}
					}
				}
			}
			catch (Exception)
			{
				// Any exception yields the current result, which is true only if the write had
				// already finished, e.g. when Dispose throws.
				return result;
			}
			return result;
		}

		/// <summary>
		/// 生成ipod.cbk文件
		/// </summary>
		/// <param name="anchor">媒体类型</param>
		/// <param name="sendingDataClass">文件类型</param>
		/// <returns></returns>
		internal bool WriteConvertedMetadata(int anchor, int sendingDataClass)
		{
			// The cbk name uses the same ten-digit hex anchor as the Media plist but always sits
			// under /iTunes_Control/Sync/Media, whatever the current data class.
			string cbkFileName = string.Format
						("/iTunes_Control/Sync/Media/Sync_{0}.cbk", anchor.ToString("X10"));

            // A null buffer means the native conversion failed, and in that case no device file is
            // opened.
            byte[] buffer = GetSysDatabaseBuffer(sendingDataClass, this.objMetaData);
            if (buffer == null)
                return false;

			try
			{
				using (var stream = DeviceFileStream.OpenWrite(Device.MediaFileSystem, cbkFileName))
				{
					stream.Write(buffer, 0, buffer.Length);
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// 通知iPhone某个资料传输失败
		/// </summary>
		/// <param name="assetId">资料的id号</param>
		/// <param name="errorCode">出错代码</param>
		internal virtual void NotifyTransferFail(string assetId, string errorCode)
		{
			// Marks the asset failed through the shared args; an id missing from the stored list
			// leaves CurrentTransferAsset null.
			progressArgs.Status = SyncStatus.FileError;
			progressArgs.CurrentTransferAsset = FindManifest(assetId);
			progressArgs.CurrentAssetTransferResult = false;
			OnSyncProgress(progressArgs);
		}
		/// <summary>
		/// 根据资料id查找资料信息
		/// </summary>
		/// <param name="assetID"></param>
		/// <returns></returns>
		internal virtual AssetManifest FindManifest(string assetID)
		{
			// Returns null before SyncData runs; with duplicate ids, Find returns the first match.
			if (assetList != null)
				return assetList.Find(m => m.AssetID == assetID);
			else
				return null;
		}
		/// <summary>
		/// 传输媒体文件到特定位置
		/// </summary>
		/// <param name="asset"></param>
		/// <param name="overallProgress"></param>
		/// <returns></returns>
		internal virtual bool TransferAsset(AssetManifest asset, double overallProgress, ProgressCallback callBack)
		{
			_callback = callBack;
			// Resets the scale factor so the options passed to the new callback start from zero
			// progress.
			_transferOptions.SetScaleFactor(0);
			progressArgs.CurrentTransferAsset = asset;
			progressArgs.TotalTransferProgress = overallProgress;
			progressArgs.Status = SyncStatus.TransferringFiles;
			// The destination is the folder for the current data class plus the asset id, e.g.
			// /Media/Downloads/ followed by the id for Media.
			var strPath = GetFolderPathOnDevice(GetCurrentDataClass());
			if (!Device.MediaFileSystem.CopyToPhone(asset.LocalPath,
				 strPath + asset.AssetID,
				Callback_TransferAsset))
			{
				// On failure the args still point at this asset; on success progress is forced to
				// 1.0 and the asset is cleared only after the event.
				progressArgs.CurrentAssetTransferResult = false;
				OnSyncProgress(progressArgs);
				return false;
			}
			progressArgs.CurrentAssetTransferResult = true;
			progressArgs.CurrentTransferAssetProgress = 1.0;
			OnSyncProgress(progressArgs);

			progressArgs.CurrentTransferAsset = null;
			return true;
		}
		/// <summary>
		/// 传输数据报告进度以及是否被允许继续传输
		/// </summary>
		/// <param name="total"></param>
		/// <param name="progress"></param>
		/// <param name="count"></param>
		/// <param name="filePath"></param>
		/// <param name="permitContinue"></param>
		private void Callback_TransferAsset(long total, long progress, int count, string filePath, ref bool permitContinue)
		{
			// Fraction of this file copied, e.g. 512 of 2048 bytes gives 0.25; events fire only
			// when that value changes.
			double currentAssetProgress = (double)progress / (double)total;
			if (progressArgs.CurrentTransferAssetProgress != currentAssetProgress)
			{
				progressArgs.CurrentTransferAssetProgress = currentAssetProgress;
				OnSyncProgress(progressArgs);
				// The ref flag ends up true when a handler set CancelSync or the device is no
				// longer connected. The same cancel state and fraction are then passed on to the
				// caller's callback through the options.
				permitContinue = progressArgs.CancelSync;
				permitContinue |= !Device.IsConnected;
				_transferOptions.SetScaleFactor(currentAssetProgress);
				_transferOptions.SetEnabled(progressArgs.CancelSync);
				_callback(_transferOptions);
			}
		}

		/// <summary>
		/// 获取占用通道的进程名称
		/// </summary>
		/// <returns></returns>
		public string GetOccupyAtcProcessNames()
		{
			List<Process> occupyProcess = null;
			string names=string.Empty;
			occupyProcess = Device.GetBackupClient().GetOccupyAtcProcess();
			if (occupyProcess.Count > 0)
			{
                // Names are joined with asterisks, so two processes give A*B; an empty list
                // returns an empty string.
                occupyProcess.ForEach(p => names += p.ProcessName + "*");
				names = names.TrimEnd('*');
			}
			return names;
		}
		/// <summary>
		/// 与设备数据库通信
		/// </summary>
		/// <param name="syncDataClass"></param>
		/// <param name="metaDataPlist"></param>
		/// <param name="manifests"></param>
		/// <returns></returns>
		protected SyncResult SyncData(DataClass syncDataClass, object metaDataPlist, List<AssetManifest> manifests)
		{
			// The lock is static, so only one sync runs at a time across all instances, and the
			// stored state stays fixed until DoSync returns.
			lock (syncDataClassLock)
			{
				_syncDataClass = syncDataClass;

				this.objMetaData = metaDataPlist;
				this.assetList = manifests;

				// Versions below 5000 throw, but only after the stored state above has already
				// been replaced.
				if (Device.VersionNumber < 5000)
				{
					//目前还不支持4.X手机，暂不支持
					throw new InvalidOperationException("暂不支持ios4系统");
				}
				// Status updates from the backup client are written into the shared args and
				// raised as SyncProgress.
				return Device.GetBackupClient().DoSync(this, delegate(SyncStatus sts)
				{
					progressArgs.Status = sts;
					OnSyncProgress(progressArgs);
				});
			}
		}

		/// <summary>
		/// 获取指定类型的媒体文件存放在ipod中的路径。默认根据所传媒体类型进行获取
		/// </summary>
		/// <returns></returns>
		private string GetFolderPathOnDevice(DataClass dataClass)
		{
			string assetFileFolderOnDevice = string.Empty;
			// Any class without a case, such as None, leaves the path empty, and CreateFolder then
			// throws.
			switch (dataClass)	
			{
				case DataClass.Ringtone:
					assetFileFolderOnDevice = "/Media/Ringtones/";
					break;
				case DataClass.VoiceMemo:
	
					assetFileFolderOnDevice = "/Media/Voice Memos/Recordings/";
					break;
				case DataClass.Book:
					assetFileFolderOnDevice = "/Media/.Book Downloads/";
					break;
				case DataClass.Application:
					assetFileFolderOnDevice = "/ApplicationArchives/";
					break;
				case DataClass.Photo:
					assetFileFolderOnDevice = "/PhotoData/Sync/";
					break;
				case DataClass.Media:
					assetFileFolderOnDevice = "/Media/Downloads/";
					break;
			}
			CreateFolder(assetFileFolderOnDevice);
			// The Media class also sets and creates the artwork folder that MediaSync copies cover
			// images into.
			if (GetCurrentDataClass() == DataClass.Media)
			{
				this.ArtworkFolderOnDevice = "/Media/iTunes_Control/Artwork/Originals/";
				CreateFolder(this.ArtworkFolderOnDevice);
			}
			return assetFileFolderOnDevice;
		}
		/// <summary>
		/// 在ipod中创建目录
		/// </summary>
		/// <param name="path"></param>
		private void CreateFolder(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException("调用创建目录时path为空!");
			}
			if (!Device.MediaFileSystem.Exists(path))
			{
				Device.MediaFileSystem.CreateDirectory(path); 
			}
		}

		private byte[] GetSysDatabaseBuffer(int dataclass, object meta)
		{

            int bufferLen = 0;
            byte[] buffer = null;
            // Returns null when the native function is unavailable, when serialization yields
            // nothing, or when the native call returns nonzero.
            if (DeviceManager.Instance.EnsureNativeFunctionLoaded() && DeviceManager.Instance.FnPrepareSyncData != null)
            {
                byte[] metaBuf = CFConverter.GetBinaryFormatPropertyListBytes(meta);
                if (metaBuf != null && metaBuf.Length > 0)
                {
                    // Pinning keeps the managed bytes at a fixed address while native code reads
                    // them through dataPointer; the handle is freed after the call whichever
                    // result it returns.
                    var pin1 = GCHandle.Alloc(metaBuf, GCHandleType.Pinned);
                    IntPtr dataPointer = pin1.AddrOfPinnedObject();
                    IntPtr databufPointer = IntPtr.Zero;
                    int iResult = DeviceManager.Instance.FnPrepareSyncData(dataclass, dataPointer, metaBuf.Length, ref databufPointer, ref bufferLen);
                    if (iResult == 0) //成功
                    {
                        buffer = new byte[bufferLen];
                        // Copies bufferLen bytes from the native output pointer into a new managed
                        // array.
                        Marshal.Copy(databufPointer, buffer, 0, bufferLen);
                    }
                    pin1.Free();
                }
            }
			return buffer;
            
		}
        /// <summary>
        /// 确保停止同步或释放对象之前执行该方法
        /// </summary>
        internal void SyncWithoutData()
        {             
            // Runs a sync with class None, an empty dictionary and no manifests, replacing any
            // state left by an earlier sync.
            SyncData(DataClass.None, new Dictionary<object, object>(), null);                        
        }
        #region 静态属性
        /// <summary>
        /// 同步数据类锁对象
        /// </summary>
        private static object syncDataClassLock = new object();
        #endregion
    }
}
