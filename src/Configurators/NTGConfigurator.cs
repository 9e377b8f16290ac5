/*
 * Configurator for NTG devices whose configuration comes as a tree of groups and parameters.
 * GetConfigurationXML reads the group records and the parameter records (extended layout), links
 * child groups and parameters to their groups and writes the tree from the group without a parent.
 * SaveConfigurationXML sends back the changed, writable parameters. Date, time and reset use the
 * NTG commands of EmbeddedConfigurator. For RS232 and RS485 devices NTGProtocolSwitch switches the
 * terminal from FunLine to NTG and back through the switch of EmbeddedFunlineConfigurator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Schema;
using LORRIVEX.Comms.Devices.FunLine;
using LORRIVEX.Comms.Devices.NTG.Business;
using LORRIVEX.Logging;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    /// <summary>
    /// Keeps the parameter records read last in _configParameters, which GetConfigurationXML and
    /// SaveConfigurationXML share: each read replaces them, a save reads them first when none are
    /// cached, and a save that sends values clears them so that the next save reads the device
    /// again.
    /// </summary>
    public class NTGConfigurator : EmbeddedFunlineConfigurator
    {
        #region Data Members

        /// <summary>
        /// A fixed culture makes the text of dates and numbers the same on every machine. The same
        /// culture is used to write the XML and, in SaveConfigurationXML, to compare the text of
        /// the fields with the device's values.
        /// </summary>
        private static readonly CultureInfo _deviceCulture = CultureInfo.GetCultureInfo("de-AT");
        /// <summary>
        /// Null until a read succeeds, and null again after a save has sent parameters;
        /// SaveConfigurationXML checks for null to decide whether it must read the device first.
        /// </summary>
        private List<NTGConfigParameterMetadata> _configParameters = null;

        #endregion Data Members

        #region Properties

        /// <summary>
        /// When set, groups and parameters carry a SECURITY attribute in the XML.
        /// </summary>
        public static bool CompatibilityMode { get; set; }

        /// <summary>
        /// SECURITY of the groups in compatibility mode.
        /// </summary>
        public static string ReadOnlySecurity
        {
            get { return DefaultSchemaMapper._readOnlySecurity; }
        }

        /// <summary>
        /// SECURITY of the parameters in compatibility mode.
        /// </summary>
        public static string TotalSecurity
        {
            get { return DefaultSchemaMapper._defaultSecurity; }
        }

        /// <summary>
        /// The culture of dates and numbers in the device's XML.
        /// </summary>
        public static CultureInfo DeviceCulture
        {
            get { return _deviceCulture; }
        }

        #endregion Properties

        public NTGConfigurator(Device deviceInformation) : base(deviceInformation)
        {
        }

        #region ConfiguratorBase implementation

        /// <summary>
        /// Returns an empty string on failure, with the reason in Errors. Every group is tested
        /// against every group, itself included, for children, and every parameter against every
        /// group, so a parameter is added to each group that claims it.
        /// </summary>
        internal override string GetConfigurationXML()
        {
            List<NTGConfigGroup> allGroups = new List<NTGConfigGroup>();
            NTGConfigGroup rootGroup = null;

            ApplicationLogger.LogInformation("get xml configuration");

            // This read also replaces _configParameters, so each call refreshes the values that a
            // later save compares against.
            if (!ReadConfigurationFromDevice(allGroups))
            {
                return string.Empty;
            }

            #region iterate all groups, check for subgroups and parameters
            foreach (NTGConfigGroup group in allGroups)
            {
                foreach (NTGConfigGroup other in allGroups)
                {
                    if (group.IsSubgroupOfMe(other))
                    {
                        group.AddChildConfigGroup(other);
                    }
                }

                foreach (NTGConfigParameterMetadata param in _configParameters)
                {
                    if (group.IsParameterOfMe(param))
                    {
                        group.Parameters.Add(param);
                    }
                }
            }
            #endregion

            #region find the root node by searching for a group without a ParentGroup
            // When several groups have no parent, the first one in the order the device sent its
            // records becomes the root.
            rootGroup = allGroups.FirstOrDefault(group => group.ParentGroup == null);

            if (rootGroup == null)
            {
                Errors.Add("Die Konfigurationsstruktur des Geräts hat keine Wurzelgruppe");
                ApplicationLogger.LogError("Could not find the root node of the configuration structure.");
                return string.Empty;
            }
            #endregion

            // The culture given here must be the one SaveConfigurationXML uses when it compares
            // text; otherwise an unchanged value could fail the text comparison.
            return XmlFunctions.XmlDocumentToString(rootGroup.ToXML(null, DeviceCulture), true, true);
        }

        /// <summary>
        /// Returns false when the XML can't be parsed, the device can't be read or reached, a field
        /// has no readable IDs, fewer parameters are stored than sent, or the loop throws. Fields
        /// with no matching device parameter, read-only fields and fields of the wrong type are
        /// only logged. When nothing has changed, no connection is opened and the result is true.
        /// </summary>
        internal override bool SaveConfigurationXML(string xmlConfiguration)
        {
            bool retVal = true;
            XmlNodeList fieldNodes = null;
            XmlDocument doc;
            List<byte[]> byteArraysToSend = new List<byte[]>();
            int storedParams = 0;

            try
            {
                doc = new XmlDocument();
                doc.LoadXml(xmlConfiguration);

                if (_configParameters == null)
                {
                    ApplicationLogger.LogInformation("config parameters not loaded yet, loading now");
                    // Only the parameter cache is needed here, so the groups read along with it go
                    // into a list that is then dropped.
                    if (!ReadConfigurationFromDevice(new List<NTGConfigGroup>()))
                    {
                        return false;
                    }
                }

                // Matches elements at any depth below a root element named Configuration. A
                // document with another root element matches nothing, so nothing is sent and the
                // result is true.
                fieldNodes = doc.SelectNodes("/Configuration//*[@TYPE='FIELD']");
                ApplicationLogger.LogInformation(string.Format("found {0} parameters to load to device", fieldNodes.Count));
            }
            catch (Exception ex)
            {
                Errors.Add("Die XML Konfiguration konnte nicht verarbeitet werden");
                ApplicationLogger.LogError("error processing the xml data", ex);
                return false;
            }

            try
            {
                foreach (XmlElement fieldNode in fieldNodes.OfType<XmlElement>())
                {
                    NTGConfigParameter configParameter = NTGConfigParameter.CreateFromXml(fieldNode);

                    // A field with no readable IDs fails the save, but the remaining fields are
                    // still processed and sent.
                    if (configParameter == null)
                    {
                        Errors.Add("Aus der XML Struktur konnten keine Gruppen IDs oder Element IDs gelesen werden");
                        retVal = false;
                        continue;
                    }

                    // A field is matched to a device parameter by its item ID and its group ID
                    // bytes; the first match in record order wins.
                    NTGConfigParameterMetadata matchingParameter = _configParameters.FirstOrDefault(p =>
                        p.ItemID == configParameter.ItemID && p.GID.SequenceEqual(configParameter.GID));

                    if (matchingParameter == null)
                    {
                        ApplicationLogger.LogWarning(string.Format("no matching parameter found for {0}", fieldNode.OuterXml));
                    }
                    else if (matchingParameter.IsReadOnly)
                    {
                        ApplicationLogger.LogInformation("parameter readonly, nothing to do");
                    }
                    else if (NTGConfigParameter.UnmapDataType(fieldNode, matchingParameter.ParamType.ToString()))
                    {
                        // The type and data size come from the device record, not from the XML.
                        // They are set before the conversion because the conversion is given
                        // configParameter.
                        configParameter.ParamType = matchingParameter.ParamType;
                        configParameter.DataBytes = matchingParameter.DataBytes;
                        configParameter.Value = NTGConfigParameter.ConvertValueToByteArray(fieldNode.InnerText, configParameter);
                        //the XML shows an address without its port: the device keeps its own
                        if (configParameter.ParamType == NTGConfigurationDataType.IPADDRESS)
                        {
                            // Both values must hold at least six bytes; a shorter one makes
                            // Array.Copy throw, which ends the loop in the catch below. Because
                            // the last two bytes are copied from the device's value, an address
                            // whose first four bytes are unchanged compares equal below.
                            Array.Copy(matchingParameter.Value, 4, configParameter.Value, 4, 2);
                        }

                        //only add parameter to send list if it has actually changed, by its bytes or by its text
                        if (configParameter.Value.SequenceEqual(matchingParameter.Value)
                            || fieldNode.InnerText == NTGConfigParameterMetadata.ConvertValueToString(matchingParameter.Value, matchingParameter.ParamType, DeviceCulture, false))
                        {
                            ApplicationLogger.LogInformation("parameter values match, skip sending parameter to device");
                        }
                        else
                        {
                            // Changed parameters are only queued here; they all go to the device
                            // in one call after the loop.
                            byteArraysToSend.Add(configParameter.ToByteArray());
                        }
                    }
                    else
                    {
                        ApplicationLogger.LogWarning(string.Format("the value does not match the parameter's data type: {0}", fieldNode.OuterXml));
                    }
                }

                // The channel is opened only when at least one value differs from what the device
                // holds.
                if (byteArraysToSend.Count > 0)
                {
                    if (!OpenChannel())
                    {
                        Errors.Add("The connection to the device could not be opened");
                        return false;
                    }
                    // The result is the number of parameters the device stored. For example, three
                    // sent and two stored makes the save fail and logs the client's last error.
                    storedParams = NtgClient.SetConfiguration(byteArraysToSend);
                    NtgClient.Close(true);
                    // Clearing the cache makes the next save read the values the device now holds,
                    // rather than compare against the old ones.
                    _configParameters = null;

                    if (storedParams != byteArraysToSend.Count)
                    {
                        retVal = false;
                        Errors.Add("At least one parameter could not be saved to the device");
                        ApplicationLogger.LogError(NtgClient.LastError.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the loop or the send ends the save. Parameters that
                // were queued but not yet sent are then not sent.
                ApplicationLogger.LogError("error saving configuration to the ntg device", ex);
                retVal = false;
            }

            return retVal;
        }

        #endregion ConfiguratorBase implementation

        #region Protocol switch

        /// <summary>
        /// Switches an RS232 or RS485 terminal from FunLine to NTG; other devices need no switch.
        /// </summary>
        /// <param name="terminalWasInMasterMode">whether the terminal sent its reset response by
        /// itself while the switch polled</param>
        /// <returns>true only when the protocol was switched</returns>
        public bool ChangeToNTGCommunication(out bool terminalWasInMasterMode)
        {
            bool changed = false;

            switch (DeviceInformation.CommunicationMode)
            {
                case Device.CommunicationModes.RS232:
                case Device.CommunicationModes.RS485: changed = ChangeToNTGCommunication(); break;
            }

            // The inherited flag is reported only when a switch really took place, so a value left
            // over from an earlier switch on another path is never passed on as true.
            terminalWasInMasterMode = changed && _terminalWasInMasterMode;
            return changed;
        }

        /// <summary>
        /// Switches the terminal back to FunLine; a terminal that was in master mode gets its next
        /// reset response answered with READY_FROM_HOST, so that it goes on as master.
        /// </summary>
        public void ChangeToFunLineCommunication(bool terminalWasInMasterMode)
        {
            // Callers pass the flag they got from ChangeToNTGCommunication. Master mode is
            // restored only when switching back succeeded and that flag is true.
            if (ChangeToFunLineCommunication() && terminalWasInMasterMode)
            {
                RestoreMasterMode();
            }
        }

        /// <summary>
        /// Waits for the terminal's reset response, answers it with READY_FROM_HOST sent to address
        /// 0 with the data byte 0x55, and in every case closes and drops both the FunLine client
        /// and the channel.
        /// </summary>
        private void RestoreMasterMode()
        {
            try
            {
                if (OpenFunLineChannel())
                {
                    DateTime dtStart = DateTime.Now;
                    Command cmd = _funlineClient.ReceiveCommand();

                    //RESET_RESPONSE 		0xE5
                    while ((cmd == null || Convert.ToByte(cmd.CommandCode) != 0xE5) && DateTime.Now.Subtract(dtStart).TotalSeconds < 5)
                    {
                        Thread.Sleep(50);
                        cmd = _funlineClient.ReceiveCommand();
                    }

                    if (cmd != null && Convert.ToByte(cmd.CommandCode) == 0xE5)
                    {
                        //READY_FROM_HOST		0xF5
                        cmd.CommandAddress = 0x00;
                        // The received command object is reused, so only its address, code and
                        // data are replaced before it is sent back.
                        cmd.CommandCode = (Command.FunLineCommands)0xF5;
                        cmd.CommandData = new byte[] { 0x55 };
                        _funlineClient.SendCommand(cmd);
                    }
                    else
                    {
                        ApplicationLogger.LogWarning("The terminal sent no reset response, master mode not restored.");
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("", ex);
            }
            finally
            {
                // Both fields are set to null so that the next opening builds a new client and a
                // new channel.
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
            }
        }

        #endregion Protocol switch

        #region helper functions

        /// <summary>
        /// Reads the group and parameter records; the groups go into allGroups, the parameters
        /// into _configParameters. Failures go into Errors.
        /// </summary>
        private bool ReadConfigurationFromDevice(List<NTGConfigGroup> allGroups)
        {
            // Nothing is closed when opening fails. Once the channel is open, the finally block
            // closes it on every path.
            if (!OpenChannel())
            {
                Errors.Add("The connection to the device could not be opened");
                return false;
            }

            try
            {
                List<byte[]> groupRecords = NtgClient.GetConfigurationGroups();
                List<byte[]> parameterRecords = NtgClient.GetConfiguration();

                // A null record list means the device did not answer, which is reported as a
                // failed read and not as an empty configuration.
                if (groupRecords == null || parameterRecords == null)
                {
                    Errors.Add("Could not read the configuration parameters from the device");
                    ApplicationLogger.LogError("the device did not answer the configuration request");
                    return false;
                }

                allGroups.AddRange(groupRecords.Select(NTGConfigGroup.CreateFromByteArray));
                // Records that give no parameter are dropped. When parsing throws,
                // _configParameters keeps its earlier value, although allGroups may already hold
                // groups that were added.
                _configParameters = parameterRecords.Select(record => NTGConfigParameterMetadata.CreateFromByteArray(record))
                    .Where(param => param != null).ToList();
                return true;
            }
            catch (Exception ex)
            {
                Errors.Add("Could not read the configuration parameters from the device");
                ApplicationLogger.LogError("error reading the configuration from the ntg device", ex);
                return false;
            }
            finally
            {
                NtgClient.Close(true);
            }
        }

        /// <summary>
        /// Adds an empty attribute unless the element has it.
        /// </summary>
        internal static void CreateAttributeIfNotExists(XmlElement element, string attributeName)
        {
            G7Configurator.CreateAttributeIfNotExists(element, attributeName);
        }

        #endregion helper functions
    }
}
