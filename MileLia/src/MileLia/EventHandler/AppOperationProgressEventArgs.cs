using System;

namespace MileLia.EventHandler {
    /// <summary>
    /// Defines data for the AppOperationProgress event.
    /// </summary>
    public class AppOperationProgressEventArgs : EventArgs {
        /// <summary>
        /// Gets the status of the operation, as an <see cref="AppOperationStatus">AppOperationStatus</see> value representing
        /// the status of the current operation. 
        /// </summary>
        /// <value>The status as an <see cref="AppOperationStatus">AppOperationStatus</see> value.</value>
        /// <remarks>You can use this property to get the status of the app installation operation which raiser the AppOperationProgress event.
        /// </remarks>
        public AppOperationStatus Status { get; set; }

        /// <summary>
        /// Gets the message, which is a description of the the opertion represented by this instance.
        /// </summary>
        /// <value>The operation description.</value>
        /// <remarks>You can use this property to get the description of the operation.
        /// </remarks>
        public string Message { get; set; }

        /// <summary>
        /// Gets the percentage of the operation's progress.
        /// </summary>
        /// <value>The operation's progress as <see cref="Int32">System.Int32</see> value.</value>
        /// <remarks>You can use this property to get the progress of the the app installation operation which raiser the AppOperationProgress event.
        /// </remarks>
        public int Percentage { get; set; }

        /// <summary>
        /// Gets a verbose message.
        /// </summary>
        /// <value>The verbose message as an object.</value>
        public object VerboseMessage { get; set; }

        /// <summary>
        /// Gets the current operation step.
        /// </summary>
        /// <value>TheOoperation step as <see cref="AppOperationStep">AppOperationStep</see>.</value>
        public AppOperationStep CurrentOperationStep { get; set; }

        /// <summary>
        /// Initializes a new instance of the AppOperationProgressEventArgs class.
        /// </summary>
        public AppOperationProgressEventArgs() {
        }

        /// <summary>
        /// Initializes a new instance of the AppOperationProgressEventArgs class with
        /// extended parameters for Status, Message, and Percentage
        /// </summary>
        public AppOperationProgressEventArgs(AppOperationStatus status, string message, int percentage) {
            // Only these three values are set here; VerboseMessage and CurrentOperationStep keep
            // their defaults (null and the enum's zero value) until assigned.
            this.Status = status;
            // Message may be null; nothing here checks it, so handlers should not assume text.
            this.Message = message;
            // Stored as given with no clamping, so handlers should not assume it lies within 0 to
            // 100.
            this.Percentage = percentage;
        }
    }
}
