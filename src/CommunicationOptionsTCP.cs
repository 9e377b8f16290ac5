/*
 * Holds TCP/IP connection settings, a remote host and a port, and turns them into a TCP_Client.
 * The constructor seeds a loopback address and port 8208, and the setters store values without
 * calling IsValidPropertyValue here. When the channel is built and the client rejects the
 * RemoteLocation text, the name is resolved through DNS and the first address returned is used
 * instead.
 */
#region

using System;
using System.Net;
using LORRIVEX.Comms.Devices;
using LORRIVEX.Comms.TCPIP;

#endregion

namespace LORRIVEX.Comms.DeviceConfiguration
{
	///<summary>
	/// Summary description for CommunicationOptionsTCP.
	///</summary>
	[Serializable()]
	public class CommunicationOptionsTCP : CommunicationOptions
	{
		#region Properties

        public string RemoteLocation
        {
            get
            {
                return GetPropertyValue("RemoteLocation").ToString();
            }
            set
            {
                SetPropertyValue("RemoteLocation", value);
            }
        }
		
        public int PortNumber
        {
            get
            {
                // This is a direct unboxing, so the stored object must be a boxed int, as both the
                // constructor and the setter store.
                return (int)GetPropertyValue("PortNumber");
            }
            set
            {
                SetPropertyValue("PortNumber", value);
            }
        }

        public override Device.CommunicationModes CommunicationMode
        {
            get
            {
                return Device.CommunicationModes.TCPIP;
            }
        }
		#endregion

		#region Constructor
		///<summary>
		/// Construct a new instance of the CommunicationOptionsTCP class with the default options:
        /// RemoteLocation = "127.0.0.1"
        /// PortNumber = 8208
		///</summary>
		public CommunicationOptionsTCP()
			: base()
		{
            SetPropertyValue("RemoteLocation", "127.0.0.1");
            SetPropertyValue("PortNumber", 8208);
            SetPropertyValue("Type", "TCPIP");
		}
		#endregion
		#region Methods
		protected override bool IsValidPropertyValue(string propertyName, object propertyValue)
		{
			bool IsValid = false;
			int value = 0;

            switch (propertyName.ToLower())
            {
                case "portnumber":
                    try
                    {
                        // A cast is used rather than Convert, so only a boxed int passes; a long
                        // or a string throws, is caught, and yields false. For example, 502
                        // passes, while 0 and -1 fail.
                        value = (int)propertyValue;
                        IsValid = value > 0;
                    }
                    catch { }
                    break;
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
            TCP_Client comms = new TCP_Client();
            // The open timeout is fixed here rather than held as an option.
            comms.OpenTimeout = 5000;
            try
            {
                comms.RemoteLocation = RemoteLocation;
            }
            catch
            {
                // Reached only when assigning the text directly throws; the name is then resolved
                // through DNS and the first returned address, as text, is assigned. An exception
                // from the lookup, or an empty result, is not caught here.
                comms.RemoteLocation = System.Net.Dns.GetHostAddresses(RemoteLocation)[0].ToString();
            }
            comms.Port = PortNumber;
            return comms;
        }
        #endregion
	}
}
