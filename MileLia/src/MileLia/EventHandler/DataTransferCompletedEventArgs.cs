using System;

namespace MileLia.EventHandler {
    /// <summary>
    /// Data for "DataTransferCompleted" Event.
    /// </summary>
    public class DataTransferCompletedEventArgs : EventArgs {
        /// <summary>
        /// Gets a value indicating whether this <see cref="DataTransferCompletedEventArgs">result</see> is success.
        /// </summary>
        /// <value><c>true</c> if success; otherwise, <c>false</c>.</value>
        public bool Success { get; private set; }

        /// <summary>
        /// Gets the fileName on the iPhone.
        /// </summary>
        /// <value>The fileName on the iPhone.</value>
        public string fileOnPhone { get; private set; }

        /// <summary>
        /// Gets the fileName on the pc.
        /// </summary>
        public string fileOnPC { get; private set; }

        /// <summary>
        /// Gets the last err msg.
        /// </summary>
        /// <value>The last error message, if was any.</value>
        public string LastErrMsg { get; private set; }

        /// <summary>
        /// Gets or sets the result code, if the transfer fail.
        /// </summary>
        /// <value>The result code.</value>
        public int ResultCode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTransferCompletedEventArgs"/> class.
        /// </summary>
        /// <param name="success">if set to <c>true</c> [success].</param>
        /// <param name="fileOnPhone">The file on phone.</param>
        /// <param name="fileOnPC">The file on pc.</param>
        /// <param name="lastErrMsg">The last error message.</param>
        public DataTransferCompletedEventArgs(bool success, string fileOnPhone, string fileOnPC, string lastErrMsg) : this(success, fileOnPhone, fileOnPC, lastErrMsg, 0) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTransferCompletedEventArgs"/> class.
        /// </summary>
        /// <param name="success">if set to <c>true</c> [success].</param>
        /// <param name="fileOnPhone">The file on phone.</param>
        /// <param name="fileOnPC">The file on pc.</param>
        /// <param name="lastErrMsg">The last error message.</param>
        /// <param name="resultCode">The result code.</param>
        public DataTransferCompletedEventArgs(bool success, string fileOnPhone, string fileOnPC, string lastErrMsg, int resultCode) {
            // All values are stored unchecked; the file paths and the message may be null.
            this.Success = success;
            this.fileOnPhone = fileOnPhone;
            this.fileOnPC = fileOnPC;
            // On success the four-argument constructor passes a result code of 0, so ResultCode is
            // meaningful only when Success is false.
            this.LastErrMsg = lastErrMsg;
            // ResultCode alone has a public setter, so a handler can change it after construction
            // while the other fields stay fixed.
            this.ResultCode = resultCode;
        }
    }
}
