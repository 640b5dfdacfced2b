#region Using Directives

using System;
using System.Collections.Generic;

using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

#endregion

namespace MileLia
{
    /// <summary>
    /// Provides controls for SpringBoard - basic home screen application handling
    /// </summary>
    public class SpringBoardCore : ServiceClientBase, IDisposable
    {
        #region Overrides
        /// <summary>
        /// Returns the name of the service that iPhoneCore will use
        /// </summary>
        protected override string ServiceName
        {
            // The base client starts the service under this name.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return @"com.apple.springboardservices"; }
        }

        /// <summary>
        /// Service is not allowed to start unactivated
        /// </summary>
        protected override bool AllowUnactivated
        {
            // False tells the base client not to start this service on a device that is not
            // activated.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return false; }
        }
        #endregion

        #region Managed Imports


        bool initialized = false;

        object[] defaultDict;

        // handle to the SpringBoard connection
        private IntPtr springBoardKeepAlive;

        private bool disposed = false;


        /// <summary>
        /// Constructs a new SBS client using the supplied iPhone device
        /// </summary>
        /// <param name="device">Relevant iPhone device to use SBS on</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal SpringBoardCore(iPhoneDevice device) : base(device) {
            springBoardKeepAlive = IntPtr.Zero;
            iDevice.Version.Contains(@"Windows");
        }


        /// <summary>
        /// Initialises SpringBoard connection - once to be called by various methods below
        /// </summary>
        /// <returns>True if SBS is connected, or false on failure</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool EnsureServiceStarted()
        {
            // StartService is tried only while not initialized. A failure leaves the flag false,
            // so the next call tries again. Callers ignore the result and rely on the send failing
            // to trigger their retry.
            if (!initialized)
                initialized = StartService();

            return initialized;
        }


        /// <summary>
        /// Obtains the icon image of the application with the supplied bundle ID
        /// </summary>
        /// <param name="bundleId">Bundle ID of the application for which you need the icon</param>
        /// <returns>Icon image of the application, or null</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Image GetIconPNGData(string bundleId)
        {
            // Locking on the instance keeps each send and its matching ReceiveMessage together, so
            // replies from concurrent calls cannot be swapped. CloseServiceConnection itself does
            // not lock.
            lock(this)
            {
                EnsureServiceStarted();

                // Define the struct that we'll need to send for image data
                Dictionary<object, object> input = new Dictionary<object, object>();
                input.Add(@"command", @"getIconDataForDisplayIdentifier");
                input.Add(@"displayIdentifier", bundleId);

                Dictionary<object, object> info = null;
                if (SendPropertyList(input))
                    info = ReceiveMessage() as Dictionary<object, object>;
                else
                {
                    // Resetting the flag forces EnsureServiceStarted to call StartService again,
                    // so a failed send is retried exactly once on a freshly started service. If
                    // the retry also fails, info stays null and null is returned.
                    initialized = false;

                    EnsureServiceStarted();

                    if (SendPropertyList(input))
                        info = ReceiveMessage() as Dictionary<object, object>;
                }

                Image image = null;

                if (info != null)
                {
                    // Do we have image data?
                    if (info.ContainsKey(@"pngData"))
                    {
                        // A missing or non-byte[] pngData makes data null, and the MemoryStream
                        // constructor throws. Undecodable image bytes throw as well. Both are
                        // caught here, so the caller just gets null.
                        try
                        {
                            byte[] data = info[@"pngData"] as byte[];

                            // The stream is left open: the bitmap reads from it for as long as it
                            // lives.
                            image = new Bitmap(new MemoryStream(data));
                        }
                        catch (Exception)
                        {
                            // fail silently
                        }
                    }
                    else if (info.ContainsKey(@"error"))
                    {
                        // The error value is compared as a string. On this code the connection is
                        // closed, which also clears initialized, so the next request starts the
                        // service again.
                        if (info[@"error"].ToString() == "0x00000554")
                            ReleaseSpringBoardClient();
                    }
                }

                return image;
            }
        }

        /// <summary>
        /// Gets the home screen wallpaper
        /// </summary>
        /// <returns>A Bitmap containing the wallpaper</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Image GetHomeScreenWallpaperPNGData()
        {
            lock(this)
            {
                EnsureServiceStarted();

                Dictionary<object, object> input = new Dictionary<object, object>();
                input.Add(@"command", @"getHomeScreenWallpaperPreview");

                Dictionary<object, object> info = null;
                if (SendPropertyList(input))
                    info = ReceiveMessage() as Dictionary<object, object>;
                else
                {
                    initialized = false;

                    EnsureServiceStarted();

                    if (SendPropertyList(input))
                        info = ReceiveMessage() as Dictionary<object, object>;
                }


                Image image = null;
                // A missing reply or a reply without pngData both give null. Unlike the icon
                // request, an error reply does not close the connection here.
                if (info != null && info.ContainsKey(@"pngData"))
                {
                    try
                    {
                        byte[] data = info[@"pngData"] as byte[];

                        // The stream is left open: the bitmap reads from it for as long as it
                        // lives.
                        image = new Bitmap(new MemoryStream(data));
                    }
                    catch (Exception)
                    {
                        // fail silently
                    }
                }

                return image;
            }
        }

        /// <summary>
        /// Sets the new SpringBoard state immediately
        /// </summary>
        /// <param name="newIconState">New state - usually taken from the property (IDictionary) IconState</param>
        /// <returns>True on success, false otherwise</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SetIconState(Object newIconState)
        {
            lock(this)
            {
                EnsureServiceStarted();

                Dictionary<object, object> input = new Dictionary<object, object>();
                input.Add(@"command", @"setIconState");
                input.Add(@"iconState", newIconState);


                // A successful send is the only success signal. The device's response to
                // setIconState is never checked.
                if (SendPropertyList(input))
                {
                    // No reply is read after setIconState. The connection is closed on success, so
                    // the next request always starts a new service session.
                    CloseServiceConnection();
                    return true;
                }

                // Retry path: the connection is closed after the second send, and its result is
                // returned.
                initialized = false;

                EnsureServiceStarted();

                bool resent = SendPropertyList(input);

                ReleaseSpringBoardClient();

                return resent;
            }
        }

        /// <summary>
        /// Obtains the current interface orientation of the iPhone as installed on PC
        /// </summary>
        /// <returns>InterfaceOrientation</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InterfaceOrientation GetInterfaceOrientation()
        {
            lock(this)
            {
                EnsureServiceStarted();

                Dictionary<object, object> input = new Dictionary<object, object>();
                input.Add(@"command", @"getInterfaceOrientation");

                Dictionary<object, object> info = null;
                if (SendPropertyList(input))
                    info = ReceiveMessage() as Dictionary<object, object>;
                else
                {
                    initialized = false;

                    EnsureServiceStarted();

                    if (SendPropertyList(input))
                        info = ReceiveMessage() as Dictionary<object, object>;
                }

                if (info != null && info.ContainsKey(@"interfaceOrientation"))
                {
                    // Unboxing succeeds only if the value is a boxed int. Any other numeric type
                    // throws InvalidCastException, which is not caught here and leaves the method.
                    int orientation = (int) info[@"interfaceOrientation"];

                    if (1 == orientation)
                        return InterfaceOrientation.Portrait;

                    // Values 3 and 4 both count as landscape. Value 2 and any unknown value fall
                    // through to Portrait.
                    if (4 == orientation)
                        return InterfaceOrientation.LandScape;
                    if (3 == orientation)
                        return InterfaceOrientation.LandScape;
                }

                return InterfaceOrientation.Portrait;
            }
        }

        /// <summary>
        /// Obtains the current screen orientation of the iPhone as installed on PC
        /// </summary>
        /// <returns>ScreenOrientation</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ScreenOrientation GetScreenOrientation()
        {
            // getInterfaceOrientation is not implemented in 1.1.3 - always portrait (no autorotate?)
            if (iDevice.VersionNumber <= 313)
                return ScreenOrientation.Portrait;

            // The version check runs before the lock, so no service connection is opened for
            // devices at or below 313.
            lock(this)
            {
                EnsureServiceStarted();

                Dictionary<object, object> input = new Dictionary<object, object>();
                input.Add(@"command", @"getInterfaceOrientation");

                Dictionary<object, object> info = null;
                if (SendPropertyList(input))
                    info = ReceiveMessage() as Dictionary<object, object>;
                else
                {
                    initialized = false;

                    EnsureServiceStarted();

                    if (SendPropertyList(input))
                        info = ReceiveMessage() as Dictionary<object, object>;
                }

                if (info != null && info.ContainsKey(@"interfaceOrientation"))
                {
                    // Same unboxing rule as GetInterfaceOrientation: the value must be a boxed int
                    // or the call throws.
                    int orientation = (int) info[@"interfaceOrientation"];
                    // Values 1 to 4 map one-to-one onto the four screen orientations. Anything
                    // else, or a missing reply, gives Portrait.
                    if (1 == orientation)
                        return ScreenOrientation.Portrait;
                    if (2 == orientation)
                        return ScreenOrientation.UpsideDownPortTrait;
                    if (3 == orientation)
                        return ScreenOrientation.LeftLandScape;
                    if (4 == orientation)
                        return ScreenOrientation.RightLandScape;
                }

                return ScreenOrientation.Portrait;
            }
        }


        /// <summary>
        /// Releases the connection to SpringBoardServiceClient
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ReleaseSpringBoardClient()
        {
            // just to make sure, seeing as we don't raise an exception here
            CloseServiceConnection();
        }
        #endregion



        #region IDisposable Members

        /// <summary>
        /// Provides control to dispose of all resources
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            // There is no finalizer in this class; this stops any finalizer from a base type
            // running after explicit disposal.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of SpringBoard client as required
        /// </summary>
        /// <param name="disposing">Will always be true, since all children must be disposed before parent</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls close the connection only once.
            if (!disposed) {
                CloseServiceConnection();
            }

            disposed = true;
        }

        /// <summary>
        /// Releases the connection to the SpringBoard service
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void CloseServiceConnection() {
            // Exceptions from CloseService are swallowed. If it throws, initialized keeps its old
            // value, so a later EnsureServiceStarted may skip StartService.
            try {
                CloseService();
                initialized = false;
            } catch (Exception) {
            }
        }
        #endregion
    }
}
