/*
 * Exception subclass; its three constructors forward an optional message and inner exception to
 * Exception.
 */
using System;

namespace MileLia {
    public class DeviceNotConnected : Exception {
        public DeviceNotConnected() {
        }
        public DeviceNotConnected(string message) : base(message) {
        }
        public DeviceNotConnected(string message, Exception inner) : base(message, inner) {
        }
    }
}
