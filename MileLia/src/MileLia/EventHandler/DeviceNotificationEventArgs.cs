/*
 * Event data holding one iDeviceInfo; construction and GetDevice are internal, so only this
 * assembly can supply or retrieve the device.
 */
using MobileDevice = MileLia.iDeviceInfo;
using System;

namespace MileLia.EventHandler {
    public class DeviceNotificationEventArgs : EventArgs {
        private MobileDevice _devFam;

        internal DeviceNotificationEventArgs(MobileDevice device) {
            _devFam = device;
        }

        internal MobileDevice GetDevice() {
            return _devFam;
        }
    }
}
