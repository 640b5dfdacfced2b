using System;

namespace MileLia.EventHandler {
    /// <summary>
    /// Defines data for the StoryRuningProgress event.
    /// </summary>
    public class StoryRuningProgressEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the StoryRuningProgressEventArgs class.
        /// </summary>
        public StoryRuningProgressEventArgs() {
        }

        /// <summary>
        /// Initializes a new instance of the StoryRuningProgressEventArgs class with
        /// extended parameters CompleteSize, TotalSize, and Message
        /// </summary>
        public StoryRuningProgressEventArgs(long completeSize, long totalSize, string msg) {
            // No check ties CompleteSize to TotalSize. A caller working out a ratio must guard a
            // zero TotalSize, e.g. 512 of 2048 gives 25%.
            this.TotalSize = totalSize;
            this.CompleteSize = completeSize;
            this.Message = msg;
        }

        /// <summary>
        /// Gets the size of the file being transfered
        /// </summary>
        /// <value>The totally size of the file being transfered.</value>
        public long TotalSize { get; set; }

        /// <summary>
        /// Gets the size that has been completed so far.
        /// </summary>
        /// <value>The completed size.</value>
        public long CompleteSize { get; set; }

        /// <summary>
        /// Gets the message being displayed.
        /// </summary>
        /// <value>The message being displayed.</value>
        public string Message { get; set; }

        /// <summary>
        /// Gets a value indicating whether [cancel].
        /// </summary>
        /// <value><c>true</c> if [cancel]; otherwise, <c>false</c>.</value>
        public bool Cancel { get; set; }

    }
}
