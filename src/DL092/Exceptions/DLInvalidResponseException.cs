/*
 * Raised for an unexpected device answer; callers may pass their own message or use the default.
 */
using System;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Exceptions
{
    public class DLInvalidResponseException : DLException
    {
        public DLInvalidResponseException(String message) : base(message)
        {
        }

        public DLInvalidResponseException() : base("Device answered with an unexpected response.")
        {
        }
    }
}
