/*
 * Minimal serial options that keep only a port number and baud rate and build a Serial_Client from
 * them. Its setters store values without calling IsValidPropertyValue, and its override only
 * defers to the base validation.
 */
using System;
using LORRIVEX.Comms.Serial;
using LORRIVEX.Comms.Devices;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    [Serializable()]
    public class CommunicationOptionsSerial : CommunicationOptions
    {
        #region Properties
        public uint PortNumber
        {
            get
            {
                return Convert.ToUInt32(GetPropertyValue("PortNumber"));
            }
            set
            {
                SetPropertyValue("PortNumber", value);
            }
        }

        public Int32 BaudRate
        {
            get
            {
                return Convert.ToInt32(GetPropertyValue("BaudRate"));
            }
            set
            {
                SetPropertyValue("BaudRate", value);
            }
        }

        public override Device.CommunicationModes CommunicationMode
        {
            get
            {
                return Device.CommunicationModes.SERIAL;
            }
        }
        #endregion
        #region Constructor
        public CommunicationOptionsSerial()
			: base()
		{
            // Only the Type tag is seeded here; unlike the RS-232 options, port and baud get no
            // defaults in this class.
            SetPropertyValue("Type", "SERIAL");
		}

        protected override bool IsValidPropertyValue(string propertyName, object propertyValue)
        {
            return base.IsValidPropertyValue(propertyName, propertyValue);
        }

        public override ICommunication CreateCommsChannel()
        {
            // Other client settings, such as parity, are left as Serial_Client sets them.
            Serial_Client comms = new Serial_Client();
            comms.BaudRate = BaudRate;
            comms.PortNumber = PortNumber;
            return comms;
        }

        #endregion
    }
}
