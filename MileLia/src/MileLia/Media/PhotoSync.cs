/*
 * Syncs photos and videos to the device through the base class's SyncData, with both kinds sent
 * under DataClass.Photo. A flag set only while SyncVideo runs tells TransferAsset which default
 * device path to give assets that have none. LoadLibraryUUID reads the library identifier from a
 * plist in the device's staging area. If that fails, it creates a new identifier and stores it
 * there, staging the file at a local temp path. Static helpers convert between DateTime and
 * seconds counted from 1970.
 */
using System;
using System.Collections.Generic;
using MileLia.CFLib;
using System.Drawing.Imaging;

namespace MileLia.Media
{
    /// <summary>
    /// 封装了iPhone photo同步的功能
    /// </summary>
    public class PhotoSync : AssetSyncBase
    {
        iPhoneDevice iPhone;

        bool IsVideoSync = false;
        /// <summary>
        /// Starts empty and is filled by LoadLibraryUUID; SavePlist puts it into its dictionary.
        /// </summary>
        string LibraryUUId = "";

        internal PhotoSync(iPhoneDevice device)
            : base(device)
        {
            iPhone = device;
        }

        /// <summary>
        /// 同步图片到iPhone
        /// </summary>

        public SyncResult SyncPhoto(object metaDataPlist, List<AssetManifest> manifests)
        {
            return SyncData(DataClass.Photo, metaDataPlist, manifests);
        }

        /// <summary>
        /// 同步视频到iPhone
        /// </summary>

        public SyncResult SyncVideo(object metaDataPlist, List<AssetManifest> manifests)
        {
            // Set before SyncData so that every TransferAsset call made during this sync uses the
            // recordings path; the finally block resets it even when SyncData throws.
            IsVideoSync = true;
            try
            {
                return SyncData(DataClass.Photo, metaDataPlist, manifests);
            }
            finally
            {
                IsVideoSync = false;
            }
        }
        /// <summary>
        /// 准备要传输的资源
        /// </summary>
        internal override bool TransferAsset(AssetManifest asset, double overallProgress, ProgressCallback callBack)
        {
            // The base transfer runs first and its result is returned unchanged. Only a blank
            // AssetPath gets a default, built from AssetID: ID 42 gives "Media/Recordings/42.MOV"
            // for video or "Media/DCIM/999APPLE/42.PNG" for photos.
            bool ret = base.TransferAsset(asset, overallProgress, callBack);
            if (string.IsNullOrEmpty(asset.AssetPath))
            {
                if (IsVideoSync)
                {
                    asset.AssetPath = string.Format("Media/Recordings/{0}.MOV", asset.AssetID);
                }
                else
                {
                    asset.AssetPath = string.Format("Media/DCIM/999APPLE/{0}.PNG", asset.AssetID);
                }
            }
            return ret;
        }

        /// <summary>
        /// 获取临时文件目录
        /// </summary>
        public static string GetTempFilePath()
        {
            string format = @"{0}\TuTuiPhoneTemp";
            string iPhoneExportPath = "";
            string path = string.Format(format, iPhoneExportPath.TrimEnd(new char[] { '\\' }), @"过度文件夹\123");
            // The "B" GUID format begins with a brace, so the suffix is "{" plus seven hex digits;
            // with the empty export path the result looks like "\TuTuiPhoneTemp{1a2b3c4".
            return path + Guid.NewGuid().ToString("B").Substring(0, 8);
        }


        protected void LoadLibraryUUID()
        {
            // Any exception in the steps below is swallowed, so LibraryUUId keeps whatever value
            // it had reached, which is initially empty.
            try
            {
                string tempFileName = GetTempFilePath();
                // An existing device file with a LibraryUUID key is reused as is, and nothing is
                // written back.
                if (iPhone.RootFileSystem.Exists(@"/PublicStaging/PhotoData/LibraryUUID"))
                {
                    iPhone.RootFileSystem.DownFromPhone(@"/PublicStaging/PhotoData/LibraryUUID", tempFileName);
                    Dictionary<object, object> values = (Dictionary<object, object>)CFConverter.FromUriString(tempFileName);
                    if (values != null && values.ContainsKey("LibraryUUID"))
                    {
                        LibraryUUId = values["LibraryUUID"].ToString();
                        return;
                    }
                }

                // Otherwise a new identifier is made as an uppercase braced GUID. It is written as
                // an XML plist and copied to the same device path only if the local write
                // succeeded.
                LibraryUUId = Guid.NewGuid().ToString("B").ToUpper();
                Dictionary<object, object> plist = new Dictionary<object, object>()
                {
                    { "LibraryUUID", LibraryUUId }
                };
                if(CFConverter.WriteManagedPropertyListToPlistFile(plist,tempFileName, CFPropertyListFormat.KCfPropertyListXmlFormatV10))
                {
                    iPhone.RootFileSystem.CopyToPhone(tempFileName, @"/PublicStaging/PhotoData/LibraryUUID");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保存文件的plist
        /// </summary>
        public string SavePlist()
        {
            Dictionary<object, object> values = new Dictionary<object, object>()
            {
                { "Tool",DeviceServer.LocalHost},
                { "LibraryUUID", LibraryUUId},
                { "Operations", Create_Operations()}
            };
            string tempFileName = GetTempFilePath();
            return tempFileName;
        }

        /// <summary>
        /// 创建插入的数据
        /// </summary>
        protected object Create_Operations()
        {
            List<object> objArray = new List<object>();

            return objArray;
        }

        #region 公共方法
        /// <summary>
        /// 将Unix时间Seconds标准转换为系统时间(从1970起始)
        /// </summary>
        public static DateTime ConvertToPcTime(long value)
        {
            // The epoch is parsed with no time zone handling, so 86400 gives 1970-01-02 00:00:00.
            return ConvertToPcTime(value, DateTime.Parse("1970-1-1 0:00:00"));
        }

        /// <summary>
        /// 将Unix时间Seconds标准转换为系统时间(自定义起始)
        /// </summary>
        public static DateTime ConvertToPcTime(long value, DateTime fromTime)
        {
            try
            {
                return fromTime.AddSeconds(value);
            }
            catch
            {
                // AddSeconds throws when the result falls outside DateTime's range, and this
                // returns the current time instead.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// 系统时间转iPhone Unix时间(秒起始)
        /// </summary>
        public static long ConvertToPhoneTime(DateTime pcTime)
        {
            return ConvertToPhoneTime(pcTime, DateTime.Parse("1970-1-1 0:00:00"));
        }

        /// <summary>
        /// 系统时间转iPhone Unix时间(自定义起始)
        /// </summary>
        public static long ConvertToPhoneTime(DateTime pcTime, DateTime fromTime)
        {
            // The cast truncates toward zero, so 1.9 seconds becomes 1, and times before fromTime
            // give negative values.
            return (long)(pcTime - fromTime).TotalSeconds;
        }
        #endregion
    }
}
