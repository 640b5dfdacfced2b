using System;

namespace MileLia.EventHandler {
    /// <summary>
    /// Defines data for the DirectoryOrFileDeleted event.
    /// </summary>
    public class iPhoneDirectoryOrFileDeletedEventArgs : EventArgs {
        private string _fullPath;
        private bool _isDir;
        private bool _success;
        private Exception _err;

        /// <summary>
        /// Initializes a new instance of the iPhoneDirectoryOrFileDeletedEventArgs class.
        /// </summary>
        public iPhoneDirectoryOrFileDeletedEventArgs(string filename, bool isDir, bool success, Exception err) {
            // Stored as given; FileName is derived from this path on each read.
            this._fullPath = filename;
            this._isDir = isDir;
            this._success = success;
            // err may be null, for instance when the deletion succeeded.
            this._err = err;
        }
 
        /// <summary>
        /// Gets the name of the file or directory which is currently being deleted.
        /// </summary>
        /// <value>The name of the file or directory which is currently being deleted.</value>
        public object FileName {
            get {
                string filename = FullPath;
                try {
                    // Trailing separators are removed first so a directory path such as "a/b/"
                    // yields "b" rather than an empty string.
                    filename = filename.TrimEnd(new char[] { '/', '\\' });
                    // Only '/' is searched here, so a path using only '\\' comes back whole. With
                    // no '/' LastIndexOf gives -1 and +1 makes 0, so the whole string is returned.
                    filename =
                       filename.Substring(filename.LastIndexOf('/') + 1);
                } catch (Exception ex) {
                    Console.WriteLine("Delete File/Directory event error:" + ex.Message);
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
            internal set { _isDir = value; }
        }

        /// <summary>
        /// Gets a value indicating whether [success].
        /// </summary>
        /// <value><c>true</c> if [success]; otherwise, <c>false</c>.</value>
        public bool Success {
            get { return _success; }
            internal set { _success = value; }
        }

        /// <summary>
        /// Gets the err.
        /// </summary>
        /// <value>The err.</value>
        public Exception err {
            get { return _err; }
            internal set { _err = value; }
        }
    }
}
