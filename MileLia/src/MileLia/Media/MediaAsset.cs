using System;



namespace MileLia.Media 
{
    /// <summary>
    /// 媒体文件资料
    /// </summary>
    public class MediaAsset : AssetManifest
    {
        /// <summary>
        /// 媒体文件对应的封面路径
        /// </summary>
        public String ArtworkLocalPath { get; set; }
    }
}
