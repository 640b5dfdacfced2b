using System;

namespace MileLia.EventHandler {
    /// <summary>
    /// Defines data for the DirectoryDeleting event.
    /// </summary>
    public class iPhoneDirectoryOrFileDeletingEventArgs : EventArgs {
        private string _fullPath;
        private bool _isDir;
        private bool _cancel;

        /// <summary>
        /// Initializes a new instance of the iPhoneDirectoryOrFileDeletingEventArgs class.
        /// </summary>
        /// <param name="filename">The filename(path) of the file to be delete.</param>
        /// <param name="isDir">if set to <c>true</c> the file is a directory.</param>
        /// <param name="cancel">if set to <c>true</c> the deletion operation will be cancel.</param>
        public iPhoneDirectoryOrFileDeletingEventArgs(string filename, bool isDir, bool cancel) {
            // Stored as given; FileName is recomputed from this value on each read.
            this._fullPath = filename;
            this._isDir = isDir;
            // The initial cancel value may be overwritten by a handler through Cancel.
            this._cancel = cancel;
        }

        /// <summary>
        /// Gets the name of the file or directory which is currently being deleted.
        /// </summary>
        /// <value>The name of the file or directory which is currently being deleted.</value>
        public string FileName {
            get {
                string filename = FullPath;
                try {
                    // Trailing separators are removed so a directory path still yields its last
                    // segment. Example: "x/y//" becomes "x/y" and then "y".
                    filename = filename.TrimEnd(new char[] { '/', '\\' });
                    // The split is only on '/'; backslashes are trimmed at the end only and are
                    // not treated as separators inside the path.
                    filename =
                        filename.Substring(filename.LastIndexOf('/') + 1);
                } catch (Exception ex) {
                    // Reached when FullPath is null; an empty name is returned instead of an
                    // exception.
                    Console.WriteLine("Deleting File/Directory event error:" + ex.Message);
                    filename = "";
                }
                return filename;
            }
        }

        /// <summary>
        /// Gets the full path of the file or directory which is currently being deleted.
        /// </summary>
        /// <value>The full path of file or directory which is currently being deleted.</value>
        public string FullPath {
            get { return _fullPath; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is directory.
        /// </summary>
        /// <value><c>true</c> if it is a directory; otherwise, <c>false</c>.</value>
        public bool IsDir {
            get { return _isDir; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [cancel].
        /// </summary>
        /// <value><c>true</c> if [cancel]; otherwise, <c>false</c>.</value>
        public bool Cancel {
            // The only writable member; a handler sets it to ask that this deletion be skipped.
            get { return _cancel; }
            set { _cancel = value; }
        }
    }
}
