using System;
using System.Collections.Generic;
using System.Xml;
using LORRIVEX.Comms;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Globalization;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    /// <summary>
    /// used by other software to connect to the configmanager compact plugin and extract and save configs
    /// </summary>
    public class ConfigManagerClient
    {
        #region Data Members

        private ICommunication _commsChannel;
        private CommunicationOptions _commOptions = null;
        private Regex _incomingMessageRegex;
        private string _startOfFrame;
        private string _endOfFrame;
        private int _commTimeout = 5000;
        private string _lastError = String.Empty;
        List<byte> _incomingDataBuffer= new List<byte>();
        private object _lockObject = new object();

        #endregion Data Members

        #region Constructor

        public ConfigManagerClient(CommunicationOptions options, int commTimeout)
        {
            _commOptions = options;
            _commTimeout = commTimeout;
            _startOfFrame = "<BOC>";
            _endOfFrame = "<EOC>";
            _incomingMessageRegex = new Regex("(" + _startOfFrame + ")(.*?)(" + _endOfFrame + ")", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        #endregion Constructor

        #region SetDateTime

        public bool SetDateTime(DateTime dateTime)
        {
            bool result = false;
            if (!CreateChannel()) return result;
            try
            {
                //attempt to open the port by creating the client instance and connecting to the socketserver 
                //running in NetworkTerminal plugin
                if (_commsChannel.Open())
                {
                    //is this connection allowed by the local configmanager plugin?
                    if (Authenticate())
                    {
                        SendMessage("SETDATETIME");
                        if (ReceiveMessage() == "SETDATETIME")
                        {
                            SendMessage(dateTime.ToString("s", new CultureInfo("en-US")));
                            if (ReceiveMessage() == "SETDATETIMEOK") result = true;
                        }
                    }
                    else
                    {
                        Logging.ApplicationLogger.LogError("authentication with remote device failed");
                        _lastError = "Authentifizierung mit dem Gerät fehlgeschlagen";
                    }
                }
                else
                {
                    Logging.ApplicationLogger.LogError(String.Format("could not connect to remote location", ""));
                    _lastError = "Fehler beim Verbinden mit dem Gerät";
                }
            }
            finally
            {
                //always try to disconnect
                if (_commsChannel != null)
                {
                    CloseChannel();
                }
            }
            return result;
        }

        #endregion SetDateTime

        #region GetDateTime

        public DateTime GetDateTime()
        {
            DateTime result = DateTime.MinValue;
            if (!CreateChannel()) return result;
            try
            {
                //attempt to open the port by creating the client instance and connecting to the socketserver 
                //running in NetworkTerminal plugin
                if (_commsChannel.Open())
                {
                    //is this connection allowed by the local configmanager plugin?
                    if (Authenticate())
                    {
                        SendMessage("GETDATETIME");
                        if (ReceiveMessage() == "GETDATETIME")
                        {
                            string dateTime = ReceiveMessage();
                            DateTime.TryParse(dateTime, new CultureInfo("en-US"), DateTimeStyles.None, out result);
                        }
                    }
                    else
                    {
                        Logging.ApplicationLogger.LogError("authentication with remote device failed");
                        _lastError = "Authentifizierung mit dem Gerät fehlgeschlagen";
                    }
                }
                else
                {
                    Logging.ApplicationLogger.LogError(String.Format("could not connect to remote location", ""));
                    _lastError = "Fehler beim Verbinden mit dem Gerät";
                }
            }
            finally
            {
                //always try to disconnect
                if (_commsChannel != null)
                {
                    CloseChannel();
                }
            }
            return result;
        }

        #endregion GetDateTime

        #region SaveConfiguration

        public bool SaveConfiguration(string configurationXml)
        {

            bool saved = false;

            //attempt to create the communications channel
            if (!CreateChannel()) return saved;
            try
            {
                //attempt to open the port by creating the client instance and connecting to the socketserver 
                //running in NetworkTerminal plugin
                if (_commsChannel.Open())
                {
                    //is this connection allowed by the local configmanager plugin?
                    if (Authenticate())
                    {
                        if (SendMessage("SETCONFIG"))
                        {

                            string message = ReceiveMessage();
                            if (message == "SETCONFIG")
                            {
                                //the remote plugin is expecting the config at this point
                                if (SendMessage(configurationXml))
                                {

                                    //now APPLYCFG to apply the configuration
                                    saved = SendMessage("APPLYCFG");
                                }
                            }
                        }
                        if (!saved)
                        {
                            Logging.ApplicationLogger.LogError("the configuration file could not be saved properly");
                            _lastError = "Die Konfigurationsdatei konnte nicht gespeichert werden";
                        }
                    }
                    else
                    {
                        Logging.ApplicationLogger.LogError("authentication with remote device failed");
                        _lastError = "Authentifizierung mit dem Gerät fehlgeschlagen";
                    }
                }
                else
                {
                    Logging.ApplicationLogger.LogError(String.Format("could not connect to remote location", ""));
                    _lastError = "Fehler beim Verbinden mit dem Gerät";
                }
            }
            finally
            {
                //always try to disconnect
                if (_commsChannel != null)
                {
                    CloseChannel();
                }
            }
            return saved;
        }

        #endregion SaveConfiguration

        #region GetConfiguration

        public string GetConfiguration()
        {
            string result = String.Empty;
            if (!CreateChannel()) return result;
            try
            {
                //attempt to open the port by creating the client instance and connecting to the socketserver 
                //running in NetworkTerminal plugin
                if (_commsChannel.Open())
                {
                    //is this connection allowed by the local configmanager plugin?
                    if (Authenticate())
                    {
                        //send the request for config
                        SendMessage("GETCONFIG");
                        System.Threading.Thread.Sleep(200);
                        //wait for the remote device to send its configuration
                        string configMessage = ReceiveMessage();
                        if (configMessage.StartsWith("GETCONFIG"))
                        {
                            configMessage = ReceiveMessage();
                            if (configMessage.Length > 0)
                            {
                                //can the xml doc be created from the returned string?
                                try
                                {
                                    XmlDocument xd = new XmlDocument();
                                    xd.LoadXml(configMessage);
                                    result = configMessage;
                                }
                                catch (Exception ex)
                                {
                                    Logging.ApplicationLogger.LogError(String.Format("the xml document received from the client could not be parsed: {0}", configMessage), ex);
                                }
                            }

                        }

                    }
                }
            }
            finally
            {
                //always try to disconnect
                if (_commsChannel != null)
                {
                    CloseChannel();
                }
            }
            return result;
        }

        #endregion GetConfiguration

        #region CreateChannel

        private bool CreateChannel()
        {
            try
            {
                _commsChannel = _commOptions.CreateCommsChannel();
                _commsChannel.DataReceived += new DataReceivedEventHandler(_commsChannel_DataReceived);
            }
            catch (Exception ex)
            {
                Logging.ApplicationLogger.LogError("failed to create the comms channel", ex);
                return false;
            }

            return true;
        }

        #endregion CreateChannel

        #region CloseChannel

        private bool CloseChannel()
        {
            try
            {
                SendMessage("CONNCLOSE");
                System.Threading.Thread.Sleep(250);
                _commsChannel.Close();
                _commsChannel.DataReceived -= _commsChannel_DataReceived;
                _commsChannel = null;
            }
            catch
            {
                _commsChannel = null;
                return false;
            }

            System.Threading.Thread.Sleep(250);
            return true;
        }

        #endregion CloseChannel

        #region CommsChannelDataReceived

        private void _commsChannel_DataReceived(object Sender)
        {
            byte[] newData = null;
            try
            {
                if (_commsChannel.BytesToRead > 0)
                {
                    newData = new byte[_commsChannel.BytesToRead];
                    _commsChannel.ReadBytes(out newData);
                    _commsChannel.ClearInBuffer();
                    lock (_lockObject)
                    {
                        _incomingDataBuffer.AddRange(newData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.ApplicationLogger.LogError("error handling the datareceived event", ex);
            }
            
        }

        #endregion CommsChannelDataReceived
        #region Authenticate

        private bool Authenticate()
        {
            bool result = false;
            try
            {
                if (_commsChannel != null)
                {
                    //the server should be listening, and authentication should have taken place when the connection was first initiated
                    string authRequest = ReceiveMessage();
                    if (authRequest.Length > 3)
                    {
                        //encrypt the message using the shared secret key, which the setting LORRIVEX_CONFIGMANAGER_KEY holds
                        string encryptedResponse = authRequest;
                        encryptedResponse = EncryptionFunctions.EncryptUsingAES(encryptedResponse, Environment.GetEnvironmentVariable("LORRIVEX_CONFIGMANAGER_KEY"));
                        SendMessage(encryptedResponse);
                        authRequest = ReceiveMessage();
                        if (authRequest.Length > 0)
                        {
                            if (authRequest.Substring(0, 2) == "OK")
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = "Die Authentifizierung mit dem Gerät ist fehlgeschlagen";
                Logging.ApplicationLogger.LogError("error authenticating with remote device", ex);
            }
            return result;
        }

        #endregion Authenticate

        #region SendMessage

        private bool SendMessage(string message)
        {
            bool result = false;
            try
            {
                if (_commsChannel != null)
                {
                    //clear the in buffers- this prevents any responses from earlier requests from being confused with the incoming response
                    lock (_lockObject)
                    {
                        _commsChannel.ClearInBuffer();
                        _incomingDataBuffer.Clear();
                    }
                    _commsChannel.Write(Functions.GetByteArrayFromAsciiString(_startOfFrame + message + _endOfFrame, false));
                    Logging.ApplicationLogger.LogDebug(String.Format("sending: {0}", message));
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logging.ApplicationLogger.LogError("failure sending the message", ex);
            }
            return result;
        }


        #endregion SendMessage

        #region ReceiveMessage

        private string ReceiveMessage()
        {
            string result = String.Empty;
            int accumulatedTime = 0;
            Match m;
            string stringData=string.Empty;

            try
            {
                //wait for the tcp socket's datareceived event to fire, then parse the incoming data from the buffer string for an end of transmission byte
                while (result == String.Empty && accumulatedTime < _commTimeout)
                {
                    //on each loop check the string data
                    lock (_lockObject) stringData = Functions.GetStringFromByteArray(_incomingDataBuffer.ToArray());
                    m = _incomingMessageRegex.Match(stringData);
                    //does it match the expected format of BOC + XXXX + EOC?
                    if ((m.Success) && (m.Groups.Count >= 3))
                    {
                        result = m.Groups[2].Value;

                        //remove the bytes from the received buffer so they are not accidentally reused
                        lock (_lockObject) _incomingDataBuffer.RemoveRange(m.Index, m.Length);
                        Logging.ApplicationLogger.LogDebug(String.Format("receiving: {0}", result));
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(100);
                        accumulatedTime += 100;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.ApplicationLogger.LogError("error receiving message from tcp socket", ex);
                _lastError = "Fehler bei der Kommunikation mit dem Gerät";

            }
            return result;
        }

        #endregion ReceiveMessage
    }
}
