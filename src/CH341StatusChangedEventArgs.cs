/*
 * Carries a 32-bit status word and a device-opened flag to an event's handlers.
 */
using System;

namespace AVRCH341A
{
    public class CH341StatusChangedEventArgs : EventArgs
    {
        [field: NonSerialized()]
        public UInt32 iEventStatus { get; set; }
        [field: NonSerialized()]
        public bool iDeviceOpened { get; set; }
    }
}
