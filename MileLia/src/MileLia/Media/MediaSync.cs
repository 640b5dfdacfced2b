/*
 * Media sync front end built on the base class. SyncData copies a MediaAsset list into the base
 * manifest type and starts a Media sync, while SyncRingtone passes its list through unchanged. The
 * TransferAsset override copies each file through the base class, then copies its cover image into
 * the artwork folder the base class prepared.
 */
using System.Collections.Generic;


namespace MileLia.Media
{
    /// <summary>
    /// 媒体文件同步类
    /// </summary>
    public class MediaSync : AssetSyncBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="device">指定的iphone设备</param>
        public MediaSync(iPhoneDevice device)
            : base(device)
        { }
    
        /// <summary>
        /// 同步媒体文件
        /// 1，把媒体文件从pc传输到iphone
        /// 2，把媒体信息存储为音乐数据库文件
        /// 3，把音乐数据库信息导入设备数据库
        /// </summary>
        /// <param name="assetType"></param>
        /// <param name="metaDataPlist">媒体文件信息</param>
        /// <param name="manifests">媒体资料清单</param>
        public SyncResult SyncData(AssetType assetType, object metaDataPlist, List<MediaAsset> manifests)
        {
            // A List<MediaAsset> cannot be passed as List<AssetManifest>, so the items are copied
            // into a new list; null or empty input yields an empty list, not null.
            List<AssetManifest> list = new List<AssetManifest>();
            if (manifests != null && manifests.Count > 0)
            {
                manifests.ForEach(m => list.Add(m));
            }
            return base.SyncData(DataClass.Media, metaDataPlist, list);
        }
        /// <summary>
        /// 同步铃声资料
        /// </summary>
        /// <param name="metadataPlist">手铃meta资料</param>
        /// <param name="manifests">手铃清单</param>
        /// <returns></returns>
        public SyncResult SyncRingtone(object metadataPlist, List<AssetManifest> manifests)
        {
            return base.SyncData(DataClass.Ringtone, metadataPlist, manifests);
        }
        /// <summary>
        /// 传输媒体文件到特定位置。为保证兼容，ipod上保存曲目封面的目录也同时创建，并将事先
        /// 生成的专辑小图传入指定目录
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="overallProgress"></param>
        /// <returns></returns>
        internal override bool TransferAsset(AssetManifest asset, double overallProgress, ProgressCallback callBack)
        {
            // Runs the base copy first; for the Media class this also sets ArtworkFolderOnDevice.
            bool result = base.TransferAsset(asset, overallProgress, callBack);

            MediaAsset ma = asset as MediaAsset;
            // Artwork is copied even when the media copy failed, and its own result is not
            // checked, so the return value reflects only the media file.
            if (ma != null&& !string.IsNullOrEmpty(ma.ArtworkLocalPath))
            {
                Device.MediaFileSystem.CopyToPhone(ma.ArtworkLocalPath, 
                    ArtworkFolderOnDevice + ma.AssetID);
            }
            return result;
        }
    }
}
