using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MileLia.Media;

namespace MileLia
{
	/// <summary>
	/// Client of the device's sync service (com.apple.atc): the disk usage query and the sync
	/// conversation, in which the device asks for the metadata and the assets it lacks.
	/// </summary>
	internal class MobileBackupClient : ServiceClientBase, IDisposable
	{
		/// <summary>
		/// Host processes that hold the device's sync service while they run.
		/// </summary>
		private static readonly string[] AtcProcessNames = { "iTunes", "iTunesHelper", "AppleMobileDeviceHelper" };

		private bool syncing;

		internal MobileBackupClient(iPhoneDevice device) : base(device)
		{
		}

		protected override string ServiceName
		{
			get { return "com.apple.atc"; }
		}

		protected override bool AllowUnactivated
		{
			get { return false; }
		}

		/// <summary>
		/// The device's disk usage by media kind; empty when the device did not answer.
		/// </summary>
		internal Dictionary<object, object> QueryDiskUsage()
		{
			lock (this)
			{
				try
				{
					Dictionary<object, object> reply = Request("QueryDiskUsage", new Dictionary<object, object>());
					return reply != null && "DiskUsage".Equals(reply["Command"]) ? Params(reply) : new Dictionary<object, object>();
				}
				finally
				{
					CloseService();
				}
			}
		}

		internal bool IsOverallSyncing()
		{
			return syncing;
		}

		internal List<Process> GetOccupyAtcProcess()
		{
			return Process.GetProcesses().Where(p => AtcProcessNames.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase)).ToList();
		}

		/// <summary>
		/// Runs one sync of the asset set's data class and reports each step through status.
		/// </summary>
		internal SyncResult DoSync(AssetSyncBase assets, Action<SyncStatus> status)
		{
			lock (this)
			{
				syncing = true;
				try
				{
					string dataClass = assets.GetCurrentDataClass().ToString();
					Dictionary<object, object> reply = Request("RequestingSync", new Dictionary<object, object> { { "DataClasses", new object[] { dataClass } } });
					if (reply == null || !"ReadyForSync".Equals(reply["Command"]))
					{
						return SyncResult.Failed;
					}
					Dictionary<object, object> anchors = Params(reply).ContainsKey("DataClassAnchors") ? Params(reply)["DataClassAnchors"] as Dictionary<object, object> : null;
					int anchor = (anchors != null && anchors.ContainsKey(dataClass) ? Convert.ToInt32(anchors[dataClass]) : 0) + 1;
					if (!assets.WriteMetadataFile(anchor))
					{
						return SyncResult.Failed;
					}
					// The converted metadata file is the media class's own (Sync/Media/Sync_<anchor>.cbk).
					if (assets.GetCurrentDataClass() == DataClass.Media)
					{
						assets.WriteConvertedMetadata(anchor, (int)assets.GetCurrentDataClass());
					}
					reply = Request("FinishedSyncingMetadata", new Dictionary<object, object> { { "DataClass", dataClass }, { "SyncAnchor", anchor } });
					while (reply != null && "AssetManifest".Equals(reply["Command"]))
					{
						reply = SendAssets(assets, Params(reply), status);
					}
					bool finished = reply != null && "SyncFinished".Equals(reply["Command"]);
					return finished ? SyncResult.Success : SyncResult.Failed;
				}
				finally
				{
					syncing = false;
					CloseService();
				}
			}
		}

		/// <summary>
		/// Sends each asset the device asked for, telling it of each result, and returns its next
		/// request.
		/// </summary>
		private Dictionary<object, object> SendAssets(AssetSyncBase assets, Dictionary<object, object> request, Action<SyncStatus> status)
		{
			object[] wanted = request.ContainsKey("AssetIDs") ? request["AssetIDs"] as object[] : null;
			wanted = wanted ?? new object[0];
			for (int i = 0; i < wanted.Length; i++)
			{
				string assetId = wanted[i].ToString();
				AssetManifest asset = assets.FindManifest(assetId);
				status(SyncStatus.TransferringFiles);
				bool sent = asset != null && assets.TransferAsset(asset, (double)i / wanted.Length, options => { });
				if (!sent)
				{
					assets.NotifyTransferFail(assetId, asset == null ? "UnknownAsset" : "TransferFailed");
				}
				Dictionary<object, object> result = new Dictionary<object, object> { { "AssetID", assetId } };
				if (sent && asset.AssetPath != null)
				{
					result["AssetPath"] = asset.AssetPath;
				}
				if (!SendPropertyList(Message(sent ? "FileComplete" : "FileError", result)))
				{
					return null;
				}
			}
			return Request("AssetManifestComplete", new Dictionary<object, object>());
		}

		private Dictionary<object, object> Request(string command, Dictionary<object, object> parameters)
		{
			if (ServiceSocketHandle == IntPtr.Zero && !StartService())
			{
				return null;
			}
			Dictionary<object, object> reply = SendPropertyList(Message(command, parameters)) ? ReceiveMessage() as Dictionary<object, object> : null;
			return reply != null && reply.ContainsKey("Command") ? reply : null;
		}

		private static Dictionary<object, object> Message(string command, Dictionary<object, object> parameters)
		{
			return new Dictionary<object, object> { { "Command", command }, { "Params", parameters } };
		}

		private static Dictionary<object, object> Params(Dictionary<object, object> message)
		{
			return (message.ContainsKey("Params") ? message["Params"] as Dictionary<object, object> : null) ?? new Dictionary<object, object>();
		}

		public void Dispose()
		{
			CloseService();
		}
	}
}
