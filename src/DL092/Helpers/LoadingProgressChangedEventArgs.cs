/*
 * Event data reporting loading progress as a byte value plus a status text.
 */
using System;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers
{
    public class LoadingProgressChangedEventArgs : EventArgs
    {
        public Byte Progress { get; set; }
        public String StatusText { get; set; }
    }
}
