using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LORRIVEX.Utils.UDP;
using LORRIVEX.Utils;
using LORRIVEX.Logging;

namespace LORRIVEX.Comms.DeviceConfiguration.TimeSynchronizer
{
    /// <summary>
    /// Singleton object that handles the generation of time synchronization packets
    /// </summary>
    public sealed class TimeSynchronizer
    {
        /// <summary>
        /// Method that broadcasts the time synchronization signal.
        /// </summary>        
        public void GenerateSyncSignal()
        {
            try
            {
                _currentTime = GetCurrentTime();
                SendSyncSignal(_currentTime, null);
            }
            catch (Exception e)
            {
                ApplicationLogger.LogError("Error generating synchronization signal.", e);
            }

        }
        /// <summary>
        /// Method that broadcasts the time synchronization signal.        
        /// </summary>
        /// <param name="localInterfaceAddress">Local interface address on which the signal 
        /// has to be transmitted.</param>
        public void GenerateSyncSignal(IPAddress localInterfaceAddress)
        {
            try
            {
                _currentTime = GetCurrentTime();
                SendSyncSignal(_currentTime, localInterfaceAddress);
            }
            catch (Exception e)
            {
                ApplicationLogger.LogError("Error generating synchronization signal.", e);
            }
        }

        /// <summary>
        /// Method that attempts to get the current time from the timeserver.
        /// </summary>
        /// <returns></returns>
        public DateTime GetCurrentTime()
        {
            DateTime currentTime = GetLocalTime();
            try
            {
                if (_customTime != DateTime.MinValue)
                {
                    currentTime = _customTime;
                }
                else
                {
                    if (_timeServer != "")
                    {
                        if (Uri.IsWellFormedUriString(_timeServer, UriKind.RelativeOrAbsolute))
                        {
                            ApplicationLogger.LogDebug("Begin get current time from: " + DNSResolver.GetHostEntryIP4(_timeServer).ToString());
                            NTPClient client = new NTPClient(DNSResolver.GetHostEntryIP4(_timeServer).ToString());
                            client.TimeServerPort = _timeServerPort;
                            client.TimeServerTimeout = _timeServerTimeout;
                            client.Connect(_updateLocalTime);
                            if (_utcModeEnabled)
                            {
                                currentTime = client.ReceiveTimestampUTC;
                            }
                            else
                            {
                                currentTime = client.ReceiveTimestamp;
                            }

                        }
                        else
                        {
                            ApplicationLogger.LogError("Invalid timeserver address.");
                        }
                    }
                    else
                    {
                        currentTime = GetLocalTime();
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.LogError("Error getting current time.", e);
                currentTime = GetLocalTime();
            }
            return currentTime;
        }

        private DateTime GetLocalTime()
        {
            DateTime currentTime = DateTime.UtcNow; 
            try
            {
                if (_utcModeEnabled)
                {
                    currentTime = DateTime.UtcNow;
                }
                else
                {
                    currentTime = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.LogError("Error getting local current time.",e);
            }
            return currentTime;
        }

        #region TimeServerSettings        

        private string _timeServer = "";
        /// <summary>
        /// TimeServer IP or name from which this application aquires a
        /// TimeSynchronization timestamp
        /// </summary>
        public string TimeServer
        {
            get { return _timeServer; }
            set { _timeServer = value; }
        }

        private int _timeServerPort = 123;
        /// <summary>
        /// UDP port on which the timeserver accepts requests for 
        /// time synchronization timestamps
        /// </summary>
        public int TimeServerPort
        {
            get { return _timeServerPort; }
            set { _timeServerPort = value; }
        }

        private int _timeServerTimeout = 5000;
        /// <summary>
        /// Milliseconds this application waits to aquire response before giving up
        /// </summary>
        public int TimeServerTimeout
        {
            get { return _timeServerTimeout; }
            set { _timeServerTimeout = value; }
        }

        #endregion TimeServer Settings

        #region Properties

        DateTime _currentTime;
        /// <summary>
        /// The current time as returned by the timeserver/customtime/system time
        /// </summary>
        public DateTime CurrentTime
        {
            get { return _currentTime; }
        }

        private int _timeListenerPort = 124;
        /// <summary>
        /// UDP port on which the time synchronizer listens to timeserver requests
        /// </summary>
        public int TimeListenerPort
        {
            get { return _timeListenerPort; }
            set { _timeListenerPort = value; }
        }

        private bool _utcModeEnabled = true;
        /// <summary>
        /// Gets or sets a value indicating whether UTC time sunchroniaztion is enabled.
        /// </summary>
        public bool UTCModeEnabled
        {
            get { return _utcModeEnabled; }
            set { _utcModeEnabled = value; }
        }

        public enum UDPModes
        {
            BROADCAST,
            LIST,
            HYBRID
        }

        private UDPModes _udpMode = UDPModes.HYBRID;
        /// <summary>
        /// Gets or sets the UDP mode 
        /// </summary>
        public UDPModes UDPMode
        {
            get { return _udpMode; }
            set { _udpMode = value; }
        }

        private int _udpPort = 8216;
        /// <summary>
        /// UDP port on which the this application sends out the TimSync packets.
        /// </summary>
        public int UDPPort
        {
            get { return _udpPort; }
            set { _udpPort = value; }
        }

        /// <summary>
        /// If the application has only one TimeSynchronizer object, they can use
        /// use this method to access the same else they can instantiate their 
        /// own instance of this object.
        /// </summary>
        public static TimeSynchronizer Instance
        {
            get
            {
                lock (_threadSemaphore)
                {
                    if (_activeInstance == null)
                    {
                        _activeInstance = new TimeSynchronizer();
                    }
                    return _activeInstance;
                }
            }
        }
        private static TimeSynchronizer _activeInstance = null;
        private static object _threadSemaphore = new object();

        private bool _updateLocalTime = false;
        /// <summary>
        /// Gets or sets if the local time of the machine has to be 
        /// synchronized/updated.
        /// </summary>
        public bool UpdateLocalTime
        {
            get
            {
                return _updateLocalTime;
            }
            set
            {
                _updateLocalTime = value;
            }
        }

        private DateTime _customTime = DateTime.MinValue;
        /// <summary>
        /// Gets or sets a custom time which has to be used as the time to be synchronized on devices 
        /// instead of fetching this value from the local computer or a timeserver.
        /// </summary>
        public DateTime CustomTime
        {
            get
            {
                return _customTime;
            }
            set
            {
                _customTime = value;
            }
        }

        /// <summary>
        /// If this application object has to use UDP or TCP/IP
        /// </summary>
        private bool _useTcpIpProtocol = false;
        public bool UseTcpIpProtocol
        {
            get { return _useTcpIpProtocol; }
            set { _useTcpIpProtocol = value; }
        }

        /// <summary>
        /// Contains target IP addresses of the custom targets
        /// </summary>
        private List<IPAddress> _targetIPs = new List<IPAddress>();
        #endregion Properties

        /// <summary>
        /// Method that sends the time synchronization signal over UDP
        /// </summary>
        /// <param name="localInterfaceAddress"></param>
        private void SendSyncSignal(DateTime currentTime,IPAddress localInterfaceAddress)
        {
            try
            {
                if (_useTcpIpProtocol)
                {
                    if (_udpMode == UDPModes.BROADCAST)
                    {
                        throw new Exception("When synchronizing time with TCP/IP protocol, UDPMode has to be set to LIST");
                    }
                    else
                    {
                        foreach (System.Net.IPAddress ipAddress in Targets)
                        {
                            try
                            {
                                Device ntg50Device = new Device();
                                ntg50Device.CommunicationMode = Device.CommunicationModes.TCPIP;
                                CommunicationOptionsTCP tcpOption = new CommunicationOptionsTCP();
                                tcpOption.PortNumber = 8208;
                                tcpOption.RemoteLocation = ipAddress.ToString();
                                ntg50Device.CommunicationOptions.Add(tcpOption);

                                Configurators.NTGConfigurator ntg50configurator = new LORRIVEX.Comms.DeviceConfiguration.Configurators.NTGConfigurator(ntg50Device);
                                ntg50configurator.SetDeviceDateTime(currentTime);
                            }
                            catch (Exception e)
                            {
                                ApplicationLogger.LogError("Could not set device date and time, device might not be connected", e);
                            }
                        }
                    }
                }
                else
                {
                    LorrivexUdpClient sender;
                    if (localInterfaceAddress != null)
                    {
                        sender = new LorrivexUdpClient(localInterfaceAddress, _udpPort);
                    }
                    else
                    {
                        sender = new LorrivexUdpClient(_udpPort);
                    }
                    try
                    {
                        sender.ReceiveTimeout = _timeServerTimeout;
                        if (_utcModeEnabled)
                        {
                            if (_udpMode == UDPModes.BROADCAST || _udpMode == UDPModes.HYBRID)
                            {
                                sender.SetDateTime_UTC(currentTime);
                            }
                            if (_udpMode == UDPModes.LIST || _udpMode == UDPModes.HYBRID)
                            {
                                if (_targetIPs.Count > 0)
                                {
                                    foreach (IPAddress ipAddress in _targetIPs)
                                    {
                                        sender.SetDateTime_UTC(ipAddress, currentTime, true);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (_udpMode == UDPModes.BROADCAST || _udpMode == UDPModes.HYBRID)
                            {
                                sender.SetDateTime(currentTime);
                            }
                            if (_udpMode == UDPModes.LIST || _udpMode == UDPModes.HYBRID)
                            {
                                if (_targetIPs.Count > 0)
                                {
                                    foreach (IPAddress ipAddress in _targetIPs)
                                    {
                                        sender.SetDateTime(ipAddress, currentTime, true);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        sender.Close();
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.LogError("Error sending the synchronization signal.", e);
            }
        }

        /// <summary>
        /// Enumerable list of IP addresses with whome this
        /// object will perform UDP comms when the UDPMode property is set to
        /// UDPModes.LIST or UDPModes.HYBRID from UDPModes.BROADCAST
        /// </summary>
        public List<IPAddress> Targets
        {
            get
            {
                return _targetIPs;
            }
        }

        /// <summary>
        /// Initializes a new instance of the time synchronizer.
        /// </summary>
        public TimeSynchronizer()
        {
        }
    }
}
