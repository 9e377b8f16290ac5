/*
 * Holds RS-232 serial settings in the base class's named property store, checks each new value in
 * IsValidPropertyValue before the typed setters store it, and turns the stored values into a
 * configured Serial_Client. The constructor seeds defaults directly through SetPropertyValue, so
 * those defaults skip validation. Each typed getter reads the store by the same key its setter
 * writes and converts or casts the stored object back to the property type. CreateCommsChannel
 * reads the properties at call time, so changes made after construction reach the next channel
 * built.
 */
#region

using System;
using System.IO.Ports;
using LORRIVEX.Comms.Serial;
using LORRIVEX.Comms.Devices;

#endregion

namespace LORRIVEX.Comms.DeviceConfiguration
{
	///<summary>
	/// Summary description for CommunicationOptionsRS232.
	///</summary>
	[Serializable()]
	public class CommunicationOptionsRS232 : CommunicationOptions
	{
		#region Properties

        public StopBits StopBits
        {
            get
            {
                // The getter unboxes with a direct cast, so the stored object must be a StopBits
                // value, as both the constructor and the setter store.
                return (StopBits)GetPropertyValue("StopBits");
            }
            set
            {
                // A rejected value throws and leaves the stored value unchanged; the same
                // check-then-store pattern repeats in the setters below.
                if (IsValidPropertyValue("StopBits", value))
                    SetPropertyValue("StopBits", value);
                else throw new ArgumentOutOfRangeException("The given StopBits value is not valid.");
            }
        }

        public Parity Parity
        {
            set
            {
                if (IsValidPropertyValue("Parity", value))
                    SetPropertyValue("Parity", value);
                else throw new ArgumentOutOfRangeException("The given Parity value is not valid.");
            }
            get
            {
                return (Parity)GetPropertyValue("Parity");
            }
        }
		
		public Handshake Handshake
        {
            get
            {
                return (Handshake)GetPropertyValue("Handshake");
            }
            set
            {
                if (IsValidPropertyValue("Handshake", value))
                    SetPropertyValue("Handshake", value);
                else throw new ArgumentOutOfRangeException("The given Handshake value is not valid.");
            }
        }

        public int DataBits
        {
            get
            {
                // Convert.ToInt32 rather than a cast lets the stored object be any numeric type,
                // not only a boxed int.
                return Convert.ToInt32(GetPropertyValue("DataBits"));
            }
            set
            {
                if (IsValidPropertyValue("DataBits", value))
                    SetPropertyValue("DataBits", value);
                else throw new ArgumentOutOfRangeException("The given DataBits value is not valid.");
            }
        }
         /// <summary>
         /// Maps the BaudRate enum through its integer value, so setting it goes through the
         /// BaudRate setter and its list of allowed rates.
         /// </summary>
         public BaudRate BaudRateEnum
        {
            get
            {
                return (BaudRate)BaudRate;
            }
            set
            {
                BaudRate = (int)value;
            }
        }
		
		public int BaudRate
        {
            get
            {
                return Convert.ToInt32(GetPropertyValue("BaudRate"));
            }
            set
            {
                if (IsValidPropertyValue("BaudRate", value))
                    SetPropertyValue("BaudRate", value);
                else throw new ArgumentOutOfRangeException("The given BaudRate value is not valid.");
            }
        }

        public uint PortNumber
        {
            get
            {
                return Convert.ToUInt32(GetPropertyValue("PortNumber"));
            }
            set
            {
                // Validation converts to int, so a port above int.MaxValue makes that conversion
                // throw, which is caught and reported as invalid, and this setter then throws
                // ArgumentOutOfRangeException.
                if (IsValidPropertyValue("PortNumber", value))
                    SetPropertyValue("PortNumber", value);
                else throw new ArgumentOutOfRangeException("The given PortNumber value is not valid.");
            }
        }

        /// <summary>
        /// The mode is fixed per class rather than stored; the RS485 subclass overrides it again.
        /// </summary>
        public override Device.CommunicationModes CommunicationMode
        {
            get
            {
                return Device.CommunicationModes.RS232;
            }
        }

		#endregion

		#region Constructor
		///<summary>
		/// Construct a new instance of the CommunicationOptionsRS232 class with the default options:
        /// StopBits - One
        /// Parity - None
        /// Handshake - None
        /// DataBits - 8
        /// BaudRate - 115200
        /// PortNumber - 1
		///</summary>
		public CommunicationOptionsRS232()
			: base()
		{
			SetPropertyValue("StopBits", StopBits.One);
            SetPropertyValue("Parity", Parity.None);
            SetPropertyValue("Handshake", Handshake.None);
            SetPropertyValue("DataBits", 8);
            SetPropertyValue("BaudRate", 115200);
            SetPropertyValue("PortNumber", 1);
            SetPropertyValue("Type", "RS232");
		}
		#endregion
		#region Methods
		protected override bool IsValidPropertyValue(string propertyName, object propertyValue)
		{
			bool IsValid = false;
			int value = 0;

            // Lower-casing makes the key match case-insensitive, so "BaudRate" and "baudrate"
            // select the same rule.
            switch (propertyName.ToLower())
            {
                case "portnumber":
                    try
                    {
                        // For example, 3 gives true and 0 gives false, and text such as "COM3"
                        // makes the conversion throw, which the empty catch turns into false.
                        value = Convert.ToInt32(propertyValue);
                        IsValid = value > 0;
                    }
                    catch { }
                    break;
                case "databits":
                    // The valid range is 1 to 8, so 8 passes while 0 and 9 fail. This conversion
                    // has no try block, so a value Convert.ToInt32 cannot handle throws out of the
                    // method instead of returning false.
                    value = Convert.ToInt32(propertyValue);
                    IsValid =  ((value > 0) && (value < 9));
                    break;
                case "stopbits":
                    try
                    {
						// The value round-trips through text: an enum value's name parses back, so
						// any value whose text Enum.Parse accepts for the type counts as valid.
						// The parsed result itself is not used.
						StopBits stopbits = (StopBits)Enum.Parse(typeof(StopBits), propertyValue.ToString());
						IsValid = true;
                    }
                    catch {
                        // don't worry about the exceptions we cause properly set IsValid
                    }
				break;
				case "parity":
                    try
                    {
						Parity parity = (Parity)Enum.Parse(typeof(Parity), propertyValue.ToString());
						IsValid = true;
                    }
                    catch
                    {
                        // don't worry about the exceptions we cause properly set IsValid
                    }
				break;
                case "handshake":
                    try
                    {
                        Handshake hs = (Handshake)Enum.Parse(typeof(Handshake), propertyValue.ToString());
                        IsValid = true;
                    }
                    catch
                    {
                        // don't worry about the exceptions we cause properly set IsValid
                    }
                    break;
                case "baudrate":
                     value = Convert.ToInt32(propertyValue);
                     // The result starts valid and only the default branch clears it, so only the
                     // seven listed rates pass; for example, 9600 passes while 14400 falls to
                     // default and fails.
                     IsValid = true;
                     switch (value)
                     {
                         case 115200:
                         case 57600:
                         case 38400:
                         case 19200:
                         case 9600:
                         case 4800:
                         case 2400:
                             break;
                         default:
                             IsValid = false;
                             break;
                     }
                    break;
                // Unlisted names, including "Type" and the keys added by the RS485 subclass, pass
                // without any check.
                default:
					// Other properties can be anything or must be validated somewhere else
					IsValid = true;
					break;
            }
			return IsValid;
		}
		#endregion
        #region Overrides
        public override ICommunication CreateCommsChannel()
        {
            // A new client is built on every call, so each caller gets its own channel, with
            // values copied from the getters at that moment.
            Serial_Client comms = new Serial_Client();
            comms.BaudRate = BaudRate;
            comms.DataBits = DataBits;
            comms.Handshake = Handshake;
            comms.Parity = Parity;
            comms.PortNumber = PortNumber;
            comms.StopBits = StopBits;
            return comms;
        }
        #endregion
    }
}
