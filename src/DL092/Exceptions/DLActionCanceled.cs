/*
 * Exception for a canceled action; the parameterless constructor supplies a default message.
 */
using System;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Exceptions
{
    public class DLActionCanceled : DLException
    {
        public DLActionCanceled() : base("Action was canceled.")
        {
        }

        public DLActionCanceled(String message) : base(message)
        {
        }
    }
}
