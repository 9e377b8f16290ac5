using System;
using System.Collections.Generic;
using LORRIVEX.Utils;
using LORRIVEX.Comms.DeviceConfiguration;
using SmartAssembly.Attributes;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    /// <summary>
    /// This class abstracts the meter and its communication options
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Enumerates the communication modes supported
        /// </summary>
        [DoNotObfuscateType]
        public enum CommunicationModes : byte
        {
            UNKNOWN = 0,
            TCPIP = 1,
            RS232 = 2,
            RS485 = 3,
            GSM = 4,
            SERIAL = 5            
        }

        /// <summary>
        /// The list of communication options, this is a list because a device can have multiple 
        /// ways of communicating (eg. TCP/IP and Serial. etc)
        /// </summary>
        public List<CommunicationOptions> CommunicationOptions        
        {
            get
            {
                if (_commOptions == null)
                {
                    _commOptions = new List<CommunicationOptions>();
                }
                return _commOptions;
            }
        }

        /// <summary>
        /// Communication mode associated with the device
        /// </summary>
        public CommunicationModes CommunicationMode
        {
            get
            {
                return _commMode;
            }
            set
            {
                _commMode = value;
            }
        }

        /// <summary>
        /// PDD Assembly Name, this is loaded at run time to discover the device
        /// for example compliant protocols.
        /// </summary>
        public String Assembly
        {
            get
            {
                return _assemblyName;
            }
            set
            {
                _assemblyName = value;
            }
        }

        /// <summary>
        /// Classname within the PDD assembly.
        /// </summary>
        public String Class
        {
            get
            {
                return _className;
            }
            set
            {
                _className = value;
            }
        }

        /// <summary>
        /// Device type, it is a unique identifier of that device type
        /// and is assigned by the OEM.
        /// </summary>
        public String TypeName
        {
            get
            {
                return _deviceTypeName;
            }
            set
            {
                _deviceTypeName = value.ToUpper();
            }
        }



        public bool RequiresSchema
        {
            get
            {
                return _requiresSchema;
            }
            set
            {
                _requiresSchema = value;
            }
        }

        public String SchemaName
        {
            get
            {
                return _schemaName;
            }
            set
            {
                _schemaName = value;
            }
        }

        private String _assemblyName = "";
        private String _className = "";
        private String _deviceTypeName = "";
        private bool _requiresSchema = false;
        private String _schemaName = "";

        private CommunicationModes _commMode = CommunicationModes.UNKNOWN;
        private List<CommunicationOptions> _commOptions = null;
    }
}
