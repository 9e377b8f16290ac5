using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    /// <summary>
    /// This class abstracts the properties related to how the device 
    /// communicates, this way it becomes easier to validate the connection parameters.
    /// </summary>
    [Serializable]
    public abstract class CommunicationOptions
    {
        /// <summary>
        /// Initializes the base communication options.
        /// </summary>
        protected CommunicationOptions()
        {
        }

        /// <summary>
        /// Type of communication associated with the connection, 
        /// this is assigned by the "Device" class.
        /// </summary>
        public abstract Device.CommunicationModes CommunicationMode
        {
            get;
        }

        /// <summary>
        /// Method that creates the communication channel based on the current settings
        /// </summary>
        /// <returns></returns>
        public abstract ICommunication CreateCommsChannel();

        /// <summary>
        /// Dictionary containing the property names and their respective values
        /// </summary>
        [Browsable(false)]
        public Dictionary<String, Object> PropertiesList
        {
            get
            {
                if (_propertiesList == null)
                {
                    _propertiesList = new Dictionary<string, object>();
                }
                return _propertiesList;
            }
        }
        private Dictionary<String, Object> _propertiesList = null;        

        /// <summary>
        /// Method where the child class can add additional validation wheb setting 
        /// properties and their values.
        /// </summary>
        /// <param name="propertyName">Name of the property to be set, 
        /// can never be null or of zero length.</param>
        /// <param name="propertyValue">Value of the property to be set, can never be null</param>
        /// <returns>True if the value is valid else false</returns>
        protected virtual bool IsValidPropertyValue(String propertyName, Object propertyValue)
        {
            return true;
        }

        /// <summary>
        /// Method that gets the value of the communication property
        /// </summary>
        /// <param name="propertyName">Name of the property, cannot be null or zero length</param>
        /// <returns>Value of the property</returns>
        public Object GetPropertyValue(String propertyName)
        {
            Object retValue = null;
            PropertiesList.TryGetValue(propertyName.ToLower(), out retValue);
            return retValue;
        }

        /// <summary>
        /// Method that sets the value of the communication property
        /// </summary>
        /// <param name="propertyName">Must be one of the following
        /// -> RemoteLocation : if communication via 
        /// CommunicationMode.TCPIP, CommunicationMode.SERIAL, CommunicationMode.GSM
        /// -> PhoneNumber: if communication via
        /// CommunicationMode.GSM
        /// -> PortNumber : if communication via 
        /// CommunicationMode.TCPIP, CommunicationMode.SERIAL, CommunicationMode.GSM
        /// -> SerialPort : if communication via
        /// CommunicationMode.RS232, CommunicationMode.RS485
        /// -> Baud : if communication via 
        /// CommunicationMode.RS232, CommunicationMode.RS485
        /// -> Parity : if communication via 
        /// CommunicationMode.RS232, CommunicationMode.RS485
        /// -> DataBits : if communication via 
        /// CommunicationMode.RS232, CommunicationMode.RS485
        /// -> StripByte : if communication via 
        /// CommunicationMode.TCPIP, CommunicationMode.SERIAL, CommunicationMode.GSM
        /// </param>
        /// <param name="propertyValue">Can never be null
        /// -> RemoteLocation : can be either an IP address or hostname.
        /// -> PhoneNumber : must be a valid phone number.
        /// -> PortNumber : must be a positive integer.
        /// -> SerialPort : must be a non negative integer.
        /// -> Baud : must be a non negative integer.
        /// -> Parity : must be aan integer within the range specified by
        /// the <c>Parity</c> enumeration.
        /// -> DataBits : must be a non negative integer.
        /// -> StripByte : must be a boolean.
        /// </param>
        public void SetPropertyValue(String propertyName, Object propertyValue)
        {
            propertyName = propertyName.ToLower();
            if (IsValidPropertyValue(propertyName, propertyValue))
            {
                if (PropertiesList.ContainsKey(propertyName))
                {
                    PropertiesList[propertyName] = propertyValue;
                }
                else
                {
                    PropertiesList.Add(propertyName, propertyValue);
                }
            }
        }

        /// <summary>
        /// Snapshot of all configuration options set for a device.
        /// </summary>
        /// <returns></returns>
        public byte[] Snapshot()
        {
            byte[] serializedData = null;
            try
            {
                using (System.IO.MemoryStream dataStream = new System.IO.MemoryStream())
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter srOb =
                        new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    srOb.Serialize(dataStream, this);
                    dataStream.Position = 0;
                    serializedData = dataStream.ToArray();
                }
            }
            catch
            {
            }
            return serializedData;
        }

        /// <summary>
        /// Dictonary Snapshot of all configuration options set for a device.
        /// </summary>
        /// <returns></returns>
        public byte[] SnapshotDict()
        {
            byte[] serializedData = null;
            try
            {
                using (System.IO.MemoryStream dataStream = new System.IO.MemoryStream())
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter srOb =
                        new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    srOb.Serialize(dataStream, this._propertiesList);
                    dataStream.Position = 0;
                    serializedData = dataStream.ToArray();
                }
            }
            catch
            {
            }
            return serializedData;
        }


        /// <summary>
        /// Method that deserializes a previously serialized dictionary
        /// </summary>
        /// <param name="serializedData">serialized Dictionary</param>
        /// <returns></returns>
        public static CommunicationOptions DeserializeDict(byte[] serializedData)
        {
            CommunicationOptions options = null;
            using (System.IO.MemoryStream dataStream = new System.IO.MemoryStream(serializedData))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter srOb =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                Dictionary<String, Object> tempDictionary = (Dictionary<String, Object>)srOb.Deserialize(dataStream);

                String communicationType = tempDictionary["type"].ToString();
                switch (communicationType)
                {
                    case "RS232":
                        options = new CommunicationOptionsRS232();
                        options._propertiesList = tempDictionary;
                        break;
                    case "RS485":
                        options = new CommunicationOptionsRS485();
                        options._propertiesList = tempDictionary;
                        break;
                    case "TCPIP":
                        options = new CommunicationOptionsTCP();
                        options._propertiesList = tempDictionary;
                        break;
                    case "SERIAL":
                        options = new CommunicationOptionsSerial();
                        options._propertiesList = tempDictionary;
                        break;
                    default:
                        throw new ArgumentException("Cannot deserialize this binary stream.");
                }
            }
            return options;
        }


        /// <summary>
        /// Method that deserializes a previously serialized communication options object
        /// </summary>
        /// <param name="serializedData"></param>
        /// <returns></returns>
        public static CommunicationOptions Deserialize(byte[] serializedData)
        {
            CommunicationOptions returnOptions = null;
            using (System.IO.MemoryStream dataStream = new System.IO.MemoryStream(serializedData))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter srOb =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                returnOptions = (CommunicationOptions)srOb.Deserialize(dataStream);
            }
            return returnOptions;
        }
    }
}
