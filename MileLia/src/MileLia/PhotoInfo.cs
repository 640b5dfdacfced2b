using System;
using MileLia.Media;
using ICSharpCode.SharpZipLib.Zip;
using MileLia.CFLib;

namespace MileLia
{
	/// <summary>
	/// 设备照片信息
	/// </summary>
	public class PhotoInfo
	{
		private string FileName;
		private string longitude;//照片拍摄的经度
		private string latitude;//照片拍摄的纬度
		private string size;//尺寸
		private DateTime photoShotingTime;//拍照时间
		private long fileSize;//文件大小
		/// <summary>
		/// 照片在PC上的路径
		/// </summary>
		public string FilePath { get { return FileName; } }
		/// <summary>
		/// 获取指定照片的拍摄时间
		/// </summary>
		public DateTime ShootingTime { get { return photoShotingTime; } }
		/// <summary>
		/// 获取指定照片的拍摄经度（以字符串返回）; 若从元数据中没有获取到，则返回""
		/// </summary>
		public string Longitude { get { return longitude; } }
		/// <summary>
		/// 获取指定照片的拍摄纬度（以字符串返回）; 若从元数据中没有获取到，则返回""
		/// </summary>
		public string Latitude { get { return latitude; } }
		/// <summary>
		/// 文件大小
		/// </summary>
		public long FileSize { get { return fileSize; } }
		/// <summary>
		/// 图片尺寸
		/// </summary>
		public string ImageSize { get { return size; } }

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="filePath">照片在PC上路径</param>
		/// <param name="fileSize">照片文件大小</param>
        /// <param name="photoShotingTime">照片拍摄时间</param>
        public PhotoInfo(string filePath, long fileSize,DateTime photoShotingTime)
            : this(filePath, fileSize, photoShotingTime, "")
        { }
		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="filePath">照片在PC上路径</param>
		/// <param name="fileSize">照片文件大小</param>
        /// <param name="photoShotingTime">照片拍摄时间</param>
        /// <param name="imgageSize">照片图像尺寸，格式如&quot;2048*1536&quot;</param>
        public PhotoInfo(string filePath, long fileSize, DateTime photoShotingTime, string imgageSize)
            : this(filePath, fileSize, photoShotingTime, imgageSize, "", "")
        { }

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="filePath">照片在PC上路径</param>
		/// <param name="fileSize">照片文件大小</param>
		/// <param name="photoShotingTime">照片拍摄时间</param>
		/// <param name="imageSize">照片图像尺寸，格式如&quot;2048*1536&quot;</param>
		/// <param name="strLongitude">照片拍摄地点的经度</param>
		/// <param name="strLatitude">照片拍摄地点的纬度</param>
		public PhotoInfo(string filePath, long fileSize,
                        DateTime photoShotingTime, string imageSize, string strLongitude, string strLatitude)
		{
			// These defaults are replaced by the arguments below, so null arguments end up as null
			// fields, not empty strings.
			FileName = "";
			longitude = "";
			latitude = "";
			size = "";
			this.photoShotingTime = DateTime.MinValue;
			// Backslashes become forward slashes, so "C:\\a\\b.jpg" is stored as "C:/a/b.jpg"; a
			// null path throws here.
			FileName = filePath.Replace('\\', '/');
			this.photoShotingTime = photoShotingTime;

			// The shorter constructors pass "" for longitude and latitude, which is what the
			// getters return when no location is known.
			longitude = strLongitude;
			latitude = strLatitude;
			this.fileSize = fileSize;
			size = imageSize;
		}
	}
}
