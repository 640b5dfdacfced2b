/*
 * Event data built internally from a device notification callback record, exposing its message and
 * raw device pointer read-only.
 */
using System;

namespace MileLia.EventHandler {
    public class ConnectEventArgs : EventArgs {
        internal ConnectEventArgs(AMDeviceNotificationCallbackInfo cbi) {
            Message = cbi.msg;
            Device = cbi.device;
        }

        public IntPtr  Device { get; private set; }

        public ConnectNotificationMessage  Message { get; private set; }
    }
}
