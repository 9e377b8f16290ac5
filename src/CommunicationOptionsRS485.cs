/*
 * Extends the RS-232 options with a device address and RTS/DTR line flags. The base constructor
 * seeds the serial defaults first, then this constructor adds its own keys and replaces the Type
 * tag. Validation is the inherited one, under which the new keys fall into the default branch that
 * accepts anything. CreateCommsChannel builds the same Serial_Client as the base and also passes
 * the two line flags.
 */
using System;
using LORRIVEX.Comms.Serial;
using LORRIVEX.Comms.Devices;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    [Serializable()]
    public class CommunicationOptionsRS485 : CommunicationOptionsRS232
    {
        #region Properties
        public byte Address
        {
            get
            {
                // A missing value reads as 0xFF. The constructor stores the string "0", which
                // Convert.ToByte parses to 0, so a new instance reads 0.
                return GetPropertyValue("Address") == null
                    ? (byte)0xFF
                    : Convert.ToByte(GetPropertyValue("Address"));
            }
            set
            {
                if (value >= 0x00 && value <= 0xFF)
                {
                    SetPropertyValue("Address", value);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("The given Address value is not valid.");
                }
            }
        }

        public bool RTSEnable
        {
            get
            {
                // The flag is stored under the key "RTSEnabled", which differs from the property
                // name, so the getter and setter must keep using the same key. The direct cast
                // needs a boxed bool, which the constructor and setter both store.
                return (bool)GetPropertyValue("RTSEnabled");
            }
            set
            {
                if (IsValidPropertyValue("RTSEnabled", value))
                    SetPropertyValue("RTSEnabled", value);
                else throw new ArgumentOutOfRangeException("The given RTSEnabled value is not valid.");
            }
        }

        public bool DTREnable
        {
            get
            {
                return (bool)GetPropertyValue("DTREnable");
            }
            set
            {
                if (IsValidPropertyValue("DTREnable", value))
                    SetPropertyValue("DTREnable", value);
                else throw new ArgumentOutOfRangeException("The given DTREnable value is not valid.");
            }
        }

        public override Device.CommunicationModes CommunicationMode
        {
            get
            {
                return Device.CommunicationModes.RS485;
            }
        }
        #endregion
        #region Constructor
        public CommunicationOptionsRS485()
			: base()
		{
            // These run after the base constructor, so the RS-232 defaults are already in place
            // and "Type" is overwritten from "RS232".
            SetPropertyValue("RTSEnabled", false);
            SetPropertyValue("DTREnable", false);
            SetPropertyValue("Type", "RS485");
            SetPropertyValue("Address", "0");
		}

        protected override bool IsValidPropertyValue(string propertyName, object propertyValue)
        {
            return base.IsValidPropertyValue(propertyName, propertyValue);
        }

        public override ICommunication CreateCommsChannel()
        {
            Serial_Client comms = new Serial_Client();
            comms.BaudRate = BaudRate;
            comms.DataBits = DataBits;
            comms.Handshake = Handshake;
            comms.Parity = Parity;
            comms.PortNumber = PortNumber;
            comms.StopBits = StopBits;
            // Unlike the base version, this also copies DTREnable and RTSEnable; Address is not
            // passed to the client.
            comms.DTREnable = DTREnable;
            comms.RTSEnable = RTSEnable;
            return comms;
        }

        #endregion
    }
}
