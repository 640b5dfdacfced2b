using System;

namespace MileLia.EventHandler {
    /// <summary>
    /// Defines data for the ATCSyncProgress event.
    /// </summary>
    public class ATCSyncProgressEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the ATCSyncProgressEventArgs class.
        /// </summary>
        public ATCSyncProgressEventArgs() {
            // Starts in UnStarted so a fresh instance never reports the enum's default value as
            // the sync state.
            this.Status = SyncStatus.UnStarted;
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <value>The status of ATC synchronization session.</value>
        public SyncStatus Status { get; internal set; }

        /// <summary>
        /// Gets the current transfer asset progress.
        /// </summary>
        /// <value>The current transfer asset progress.</value>
        public double CurrentTransferAssetProgress { get; internal set; }

        /// <summary>
        /// Gets the current transfer asset manifest.
        /// </summary>
        /// <value>The current transfer asset info.</value>
        public AssetManifest CurrentTransferAsset { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the current transfer asset is completed(success or failed).
        /// </summary>
        /// <value><c>true</c> if the transfer for current file finished successfully; otherwise, <c>false</c>.</value>
        public bool CurrentAssetTransferResult { get; internal set; }

        /// <summary>
        /// Gets the total transfer progress.
        /// </summary>
        /// <value>The total transfer progress.</value>
        public double TotalTransferProgress { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether [cancel sync].
        /// </summary>
        /// <value><c>true</c> if [cancel sync]; otherwise, <c>false</c>.</value>
        public bool CancelSync { get; set; }

    }
}
