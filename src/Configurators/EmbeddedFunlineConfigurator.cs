/*
 * Wraps the base configurator's download and save. For RS232 and RS485 devices it first switches
 * the device from the FunLine protocol to NTG and afterwards switches it back; other modes call
 * the base directly. The switch to NTG talks FunLine commands over a serial channel and checks the
 * device's reply, and the switch back sends one NTG command. The three fields hold the shared
 * channel and whichever client currently uses it, and each switch closes and clears them in its
 * finally block. If the switch to NTG fails, nothing is downloaded or saved, and an empty string
 * or false is returned.
 */
using System;
using System.Threading;

using LORRIVEX.Utils;
using LORRIVEX.Logging;
using LORRIVEX.Comms;
using LORRIVEX.Comms.Devices;
using LORRIVEX.Comms.Devices.NTG;
using LORRIVEX.Comms.Devices.FunLine;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    public class EmbeddedFunlineConfigurator : EmbeddedConfigurator
    {
        /// <summary>
        /// Shared by both clients. It is created by OpenCommsChannel and reused only while it is
        /// still open.
        /// </summary>
        protected ICommunication _commChannel = null;
        NTGClient _ntgClient = null;
        protected Commander _funlineClient = null;
        protected bool _terminalWasInMasterMode = false;

        public EmbeddedFunlineConfigurator(Device deviceInformation) : base(deviceInformation)
        {

        }

        /// <summary>
        /// Returns an empty string when the switch to NTG fails or the download throws; a download
        /// failure is also recorded in Errors.
        /// </summary>
        internal override string GetConfigurationXML()
        {

            String returnValue = "";
            bool ready = false;

            switch (DeviceInformation.CommunicationMode)
            {
                case Device.CommunicationModes.RS232:
                // Both serial modes fall through to the same switch; any other mode counts as
                // ready at once.
                case Device.CommunicationModes.RS485: ready = ChangeToNTGCommunication(); break; // switch to ntg communication
                default: ready = true; break; // direct communication, e.g. ethernet
            };

            if (ready)
            {
                try
                {
                    returnValue = base.GetConfigurationXML();
                }
                catch
                {
                    Errors.Add("Could not download the configuration.");
                }
                // The NTG client is closed before switching back, so ChangeToFunLineCommunication
                // starts with no client left over.
                CloseNTGChannel();

                switch (DeviceInformation.CommunicationMode)
                {
                    case Device.CommunicationModes.RS232:
                    // The result of switching back is ignored; the return value depends only on
                    // the download.
                    case Device.CommunicationModes.RS485: ChangeToFunLineCommunication(); break; // switch to funline communication
                };
            }

            return returnValue;
        }

        /// <summary>
        /// Same switch-around pattern as GetConfigurationXML. An exception from the save is recorded
        /// in Errors, and the result stays false.
        /// </summary>
        internal override bool SaveConfigurationXML(string xmlConfiguration)
        {
            bool retValue = false;
            bool ready = false;

            switch (DeviceInformation.CommunicationMode)
            {
                case Device.CommunicationModes.RS232:
                case Device.CommunicationModes.RS485: ready = ChangeToNTGCommunication(); break; // switch to ntg communication
                default: ready = true; break; // direct communication, e.g. ethernet
            };

            if (ready)
            {
                try
                {
                    retValue = base.SaveConfigurationXML(xmlConfiguration);
                }
                catch
                {
                    Errors.Add("Could not save the configuration.");
                }

                switch (DeviceInformation.CommunicationMode)
                {
                    case Device.CommunicationModes.RS232:
                    case Device.CommunicationModes.RS485: ChangeToFunLineCommunication(); break; // switch to funline communication
                };
            }

            return retValue;
        }

        private void CloseNTGChannel()
        {
            if (_ntgClient != null)
            {
                _ntgClient.Close(false);
                _ntgClient = null;
            }
        }

        /// <summary>
        /// Opens an NTG channel and sends the ChangetoBinaryMode command with data byte 0x03. The
        /// reply is not inspected, so success means only that the channel opened and the send did
        /// not throw.
        /// </summary>
        protected bool ChangeToFunLineCommunication()
        {
            bool retValue = false;

            try
            {
                ApplicationLogger.LogInformation("Change communication protocol to Funline...");
                if (OpenNTGChannel())
                {
                    NTGCommand reply = _ntgClient.SendCommand(new NTGCommand(Convert.ToUInt16(CommandCodes.ChangetoBinaryMode), new byte[] { 0x03 }), true);
                    retValue = true;
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }
            finally
            {

                if (_ntgClient != null)
                {
                    // The NTG client is closed and cleared on every path, including after an
                    // exception.
                    _ntgClient.Close(true);
                    _ntgClient = null;
                }

                if (retValue)
                {
                    ApplicationLogger.LogDebug("Succesfully changed to Funline protocol.");
                }
                else
                {
                    ApplicationLogger.LogDebug("Failed to change to Funline protocol.");
                }
            }

            return retValue;
        }

        /// <summary>
        /// Polls for an incoming FunLine command for up to 5 seconds in 50-unit sleeps, about 100
        /// polls at most. A reset response (0xE5) is answered with READY_FROM_HOST (0xF5) and data
        /// 0x55. Then WRITE_USER_BUFFER_ITEM (0x85) with data 0x01 is sent, and success requires a
        /// reply with code 0x95 and first data byte 0x00 within 2 seconds.
        /// </summary>
        protected bool ChangeToNTGCommunication()
        {
            bool retValue = false;

            try
            {
                ApplicationLogger.LogInformation("Change communication protocol to NTG...");
                _terminalWasInMasterMode = false;

                if (OpenFunLineChannel())
                {
                    Thread.Sleep(50);
                    Command cmd;
                    DateTime dtStart = DateTime.Now;

                    cmd = _funlineClient.ReceiveCommand();
                    while (cmd == null && DateTime.Now.Subtract(dtStart).TotalSeconds < 5)
                    {
                        Thread.Sleep(50);
                        cmd = _funlineClient.ReceiveCommand();
                    }

                    // A received command other than 0xE5 gets no answer, but its object is still
                    // reused to carry the next command.
                    if (cmd != null)
                    {
                        //RESET_RESPONSE 		0xE5
                        if (Convert.ToByte(cmd.CommandCode) == 0xE5)
                        {
                            _terminalWasInMasterMode = true;
                            cmd.CommandAddress = 0x00;
                            //READY_FROM_HOST		0xF5
                            cmd.CommandCode = (Command.FunLineCommands)0xF5;
                            cmd.CommandData = new byte[] { 0x55 };
                            _funlineClient.SendCommand(cmd);
                        }
                    }
                    else
                    {
                        // When nothing arrives, a command built from three zero bytes serves as
                        // the carrier, so the write below is sent anyway.
                        cmd = new Command(new byte[3] { 0x00, 0x00, 0x00 }, false);
                    }

                    // WRITE_USER_BUFFER_ITEM 					                0x85
                    // Int = 0x0001                                             0x01
                    cmd.CommandAddress = 0x00;
                    // Address, code and data are all overwritten, so the object is reused only as
                    // a carrier.
                    cmd.CommandCode = (Command.FunLineCommands)0x85;
                    cmd.CommandData = new byte[] { 0x01 };

                    if (_funlineClient.SendCommand(cmd))
                    {
                        // READ_USER_BUFFER_ITEM_RESP 		                        0x95 0x00
                        dtStart = DateTime.Now;
                        Thread.Sleep(50);

                        cmd = _funlineClient.ReceiveCommand();
                        while (cmd == null && DateTime.Now.Subtract(dtStart).TotalSeconds < 2)
                        {
                            Thread.Sleep(50);
                            cmd = _funlineClient.ReceiveCommand();
                        }
                        if (cmd != null)
                        {
                            // A reply with no data bytes throws here and ends in the catch block,
                            // so the method returns false.
                            retValue = ((int)cmd.CommandCode == 0x95 && cmd.CommandData[0] == 0x00);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }
            finally
            {

                // Both the FunLine client and the channel are closed and cleared, so the next
                // OpenCommsChannel call builds a new channel.
                if (_funlineClient != null)
                {
                    _funlineClient.Close();
                    _funlineClient = null;
                }

                if (_commChannel != null)
                {
                    _commChannel.Close();
                    _commChannel = null;
                }

                if (retValue)
                {
                    ApplicationLogger.LogDebug("Succesfully changed to NTG protocol.");
                }
                else
                {
                    ApplicationLogger.LogDebug("Failed to change to NTG protocol.");
                }
            }

            return retValue;
        }


        /// <summary>
        /// Wraps the shared channel in an NTG client that addresses device 0x00 and sends that
        /// address with each command.
        /// </summary>
        private bool OpenNTGChannel()
        {
            bool retValue = false;

            try
            {
                if (OpenCommsChannel())
                {
                    _ntgClient = new NTGClient(_commChannel);
                    _ntgClient.DeviceAddress = 0x00;
                    _ntgClient.SendDeviceAddress = true;
                    _ntgClient.Open();
                    retValue = true;
                }
                else
                {
                    _commChannel = null;
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }

            return retValue;
        }

        /// <summary>
        /// Reuses _commChannel while it is open. Otherwise it creates one from the first of the
        /// device's options whose mode matches the device's mode, and sets a read timeout of 250.
        /// If no option matches, it returns false and creates no channel.
        /// </summary>
        private bool OpenCommsChannel()
        {
            bool retValue = false;
            CommunicationOptions commOptions = null;

            try
            {
                if (_commChannel == null || !_commChannel.IsOpen)
                {
                    foreach (CommunicationOptions option in DeviceInformation.CommunicationOptions)
                    {
                        if (option.CommunicationMode == DeviceInformation.CommunicationMode)
                        {
                            commOptions = option;
                            break;
                        }
                    }
                    if (commOptions != null)
                    {
                        _commChannel = commOptions.CreateCommsChannel();
                        _commChannel.ReadTimeout = 250;
                        retValue = _commChannel.Open();
                    }
                }
                else
                {
                    retValue = true;
                }

            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }

            return retValue;
        }

        /// <summary>
        /// Puts a FunLine Commander on the shared channel and returns the result of opening it;
        /// false if the channel could not be opened.
        /// </summary>
        protected bool OpenFunLineChannel()
        {
            bool retValue = false;

            try
            {
                if (OpenCommsChannel())
                {
                    _funlineClient = new Commander(_commChannel);
                    retValue = _funlineClient.Open();
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }

            return retValue;
        }
    }
}
