/*
 * Wraps device file services for a device: three FileSystemBase subclasses, each naming a service
 * and using "/" as its root, plus a manager that caches application file systems by identifier.
 * ApplicationFileSystem starts a ServiceSession with its identifier, hands the session handle to
 * the base class through SetSessionHandle, and releases it on Dispose. RootFileSystem sends
 * directory creation and copies under two path prefixes to a second file system, with the prefix
 * removed, and uses its own base behaviour when that fails. AppVendFolderManager holds up to five
 * connected application file systems, dropping disposed ones before each create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using ICSharpCode.SharpZipLib.Zip;
using CoreFoundationInterop;
using DeviceSessionServices;
using MileLia.EventHandler;

namespace MileLia
{
    public class ApplicationFileSystem : FileSystemBase, IDisposable
    {
        private ServiceSession session;
        private iPhoneDevice device;
        /// <summary>
        /// Set by Connect from TryStartSession's out value; the manager reads it only when Connect
        /// returns false.
        /// </summary>
        internal string ConnectionError;
        private string appIdentifier;
        private bool disposed;

        protected override string ServiceName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return "com.apple.afc2";
            }
        }

        public override string RootDirectory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return "/";
            }
        }

        public string Identifier
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.appIdentifier;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                this.appIdentifier = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        internal bool Disposed()
        {
            return this.disposed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        private void DisposedWR(bool value)
        {
            this.disposed = value;
        }

        /// <summary>
        /// Does not connect; Connect must be called before the object is useful, and the manager
        /// does this straight after construction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal ApplicationFileSystem(string identifier, iPhoneDevice device)
            : base(device)
        {
            this.ConnectionError = string.Empty;
            this.device = device;
            this.Identifier = identifier;
        }

        /// <summary>
        /// Idempotent while connected: a second call returns true without opening another session.
        /// On failure IsConnected stays false, ConnectionError carries the reason, and no handle is
        /// stored, though the new session object is kept in the field for Dispose.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal override bool Connect()
        {
            if (!this.IsConnected)
            {
                this.session = new ServiceSession(this.device);
                this.IsConnected = this.session.TryStartSession(this.Identifier, out this.ConnectionError);
                if (this.IsConnected)
                {
                    // The base class works through this handle, so it is stored only after the
                    // session really started.
                    this.SetSessionHandle(this.session.GetSessionHandle());
                }
            }
            return this.IsConnected;
        }

        /// <summary>
        /// Disconnecting is the same as disposing, so a disconnected instance cannot be reconnected
        /// through Connect on the same object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal override void Disconnect()
        {
            this.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return string.Format("ApplicationFileSystem, ClientProductomnum {0}", this.Identifier);
        }

        /// <summary>
        /// Disposes the session, marks the object disposed, then releases and clears the base
        /// handle so a repeat call cannot release it twice. Any exception from these steps is
        /// swallowed; if one comes before DisposedWR(true), Disposed() still reports false and a
        /// later call tries again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (!this.Disposed())
            {
                try
                {
                    this.session.Dispose();
                    this.IsConnected = false;
                    this.DisposedWR(true);
                    if (this.GetSessionHandle() != IntPtr.Zero)
                    {
                        CoreFoundationNativeMethods.Release(this.GetSessionHandle());
                        this.SetSessionHandle(IntPtr.Zero);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public class MediaFileSystem : FileSystemBase
    {
        private iPhoneDevice device;

        protected override string ServiceName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return "com.apple.afc";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        internal IntPtr AfcHandle()
        {
            return this.afcSocket;
        }

        public override string RootDirectory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return "/";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal MediaFileSystem(iPhoneDevice device)
            : base(device)
        {
            this.device = device;
        }
    }

    public class RootFileSystem : FileSystemBase
    {
        /// <summary>
        /// Receives calls whose path starts with one of the two prefixes below; it is passed in by
        /// the creator, not owned or disposed here.
        /// </summary>
        private IDeviceFileSystem mediaFileSystem;

        public override string RootDirectory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return "/";
            }
        }

        protected override string ServiceName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return "com.apple.mobile.house_arrest";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal RootFileSystem(iPhoneDevice device, IDeviceFileSystem mediaFileSystem)
            : base(device)
        {
            this.mediaFileSystem = mediaFileSystem;
        }

        /// <summary>
        /// For a path under a known prefix the second file system is tried first with the prefix
        /// removed, for example "/var/root/Documents/x" becomes "/Documents/x". Only if that
        /// returns false, or no prefix matched, is base.CreateDirectory called with the original
        /// full path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CreateDirectory(string path)
        {
            string prefix = "";
            if (path.StartsWith("/var/container"))
            {
                prefix = "/var/container";
            }
            else if (path.StartsWith("/var/root"))
            {
                prefix = "/var/root";
            }
            bool mediaCreated = false;
            if (!string.IsNullOrEmpty(prefix))
            {
                // Replace removes every occurrence of the prefix in the path, not only the leading
                // one.
                string mediaPath = path.Replace(prefix, "");
                if (this.mediaFileSystem.CreateDirectory(mediaPath))
                {
                    mediaCreated = true;
                }
            }
            // Short-circuit: base is not called when the media call succeeded.
            return mediaCreated || base.CreateDirectory(path);
        }

        /// <summary>
        /// Same routing as CreateDirectory: "/var/container/app/file" is first copied to
        /// "/app/file" on the second file system, and the full destination goes to base only if
        /// that fails. The same fileList reference and callbacks are passed to whichever calls run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CopyToPhone(string sourceOnComputer, string destinationOnPhone, DataTransferDelegate progressCallback, DataTransferCompletedDelegate completedCallback, ref List<string> fileList)
        {
            string prefix = string.Empty;
            if (destinationOnPhone.StartsWith("/var/container"))
            {
                prefix = "/var/container";
            }
            else if (destinationOnPhone.StartsWith("/var/root"))
            {
                prefix = "/var/root";
            }
            bool mediaCopied = false;
            if (!string.IsNullOrEmpty(prefix))
            {
                string destination = destinationOnPhone.Replace(prefix, "");
                if (this.mediaFileSystem.CopyToPhone(sourceOnComputer, destination, progressCallback, completedCallback, ref fileList))
                {
                    mediaCopied = true;
                }
            }
            return mediaCopied || base.CopyToPhone(sourceOnComputer, destinationOnPhone, progressCallback, completedCallback, ref fileList);
        }
    }

    /// <summary>
    /// Keeps at most five app folders open, keyed by app identifier. All access to the map is
    /// under a lock on the map itself.
    /// </summary>
    public class AppVendFolderManager : IDisposable, IEnumerable
    {
        private iPhoneDevice device;
        private Dictionary<string, ApplicationFileSystem> folders;
        private bool disposed;

        /// <summary>
        /// Fixed capacity checked by CreateAppVendFolder; an existing identifier can still be
        /// fetched when the map is full.
        /// </summary>
        public int MaxVendFolderCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return 5;
            }
        }

        /// <summary>
        /// Counts entries, which may include ones already disposed until the next
        /// CreateAppVendFolder purges them.
        /// </summary>
        public int OpennedVendFolderCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.folders.Count;
            }
        }

        /// <summary>
        /// Returns null for an unknown identifier rather than throwing; it does not create or
        /// reconnect.
        /// </summary>
        public ApplicationFileSystem this[string identifier]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this.folders)
                {
                    if (this.folders.ContainsKey(identifier))
                    {
                        return this.folders[identifier];
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal AppVendFolderManager(iPhoneDevice device)
        {
            this.folders = new Dictionary<string, ApplicationFileSystem>();
            this.device = device;
        }

        /// <summary>
        /// Returns a connected folder or null, with errorMsg empty on success. The whole lookup,
        /// purge and Connect run under the lock, so a slow connection blocks other callers of the
        /// manager.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ApplicationFileSystem CreateAppVendFolder(string identifier, out string errorMsg)
        {
            ApplicationFileSystem applicationFileSystem = null;
            errorMsg = string.Empty;
            lock (this.folders)
            {
                // Disposed entries are gathered first because a Dictionary cannot be changed while
                // its Values are being enumerated.
                List<ApplicationFileSystem> list = new List<ApplicationFileSystem>();
                foreach (ApplicationFileSystem current in this.folders.Values)
                {
                    if (current.Disposed())
                    {
                        list.Add(current);
                    }
                }
                if (list.Count > 0)
                {
                    foreach (ApplicationFileSystem disposedFolder in list)
                    {
                        // Entries are stored under their own Identifier, so that value is the key
                        // to remove.
                        this.folders.Remove(disposedFolder.Identifier);
                    }
                }
                // An existing entry is returned as is, without a new Connect call.
                if (this.folders.ContainsKey(identifier))
                {
                    applicationFileSystem = this.folders[identifier];
                }
                else if (this.folders.Count == this.MaxVendFolderCount)
                {
                    errorMsg = string.Format("Exceed maximum limit :{0}", this.MaxVendFolderCount);
                }
                else
                {
                    applicationFileSystem = new ApplicationFileSystem(identifier, this.device);
                    if (applicationFileSystem.Connect())
                    {
                        // Only successfully connected folders are cached.
                        this.folders[identifier] = applicationFileSystem;
                    }
                    else
                    {
                        // The error is read before Dispose, which closes the failed session.
                        errorMsg = applicationFileSystem.ConnectionError;
                        applicationFileSystem.Dispose();
                        applicationFileSystem = null;
                    }
                }
            }
            return applicationFileSystem;
        }

        /// <summary>
        /// Disposes and forgets the folder for the identifier; an unknown identifier is a no-op.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyIPAUninstall(string identifier)
        {
            lock (this.folders)
            {
                if (this.folders.ContainsKey(identifier))
                {
                    this.folders[identifier].Dispose();
                    this.folders.Remove(identifier);
                }
            }
        }

        /// <summary>
        /// Disposes every cached folder and empties the map; the flag makes a repeat call do
        /// nothing. The manager can still be used afterwards, since the map itself remains.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (!this.disposed)
            {
                lock (this.folders)
                {
                    foreach (ApplicationFileSystem current in this.folders.Values)
                    {
                        current.Dispose();
                    }
                    this.folders.Clear();
                }
                this.disposed = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator GetEnumerator()
        {
            // This enumerates KeyValuePair entries of identifier and folder, from a copy taken
            // under the lock that the other members use.
            lock (this.folders)
            {
                return new Dictionary<string, ApplicationFileSystem>(this.folders).GetEnumerator();
            }
        }
    }
}
