/*
 * Raised when the device gives no answer; the default message tells the user to check
 * communication mode.
 */
using System;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Exceptions
{
    public class DLNoResponseException : DLException
    {
        public DLNoResponseException(String message) : base(message)
        {
        }

        public DLNoResponseException() : base("Device did not respond, check if it is in communication mode")
        {
        }
    }
}
