namespace MileLia
{
	/// <summary>
	/// One asset of a sync: its id, the local file and the path it takes on the device.
	/// </summary>
	public class AssetManifest
	{
		public string AssetID { get; set; }

		public string LocalPath { get; set; }

		public string AssetPath { get; set; }
	}
}
