/*
 * Common base for the DL exceptions here; it carries only a message.
 */
using System;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Exceptions
{
    public class DLException : Exception
    {
        public DLException(String message) : base(message)
        {
        }
    }
}
