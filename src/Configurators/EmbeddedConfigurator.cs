/*
 * Reads and writes an embedded device's configuration, clock and reset state through an NTG
 * client, and turns the configuration parameters into an XML tree and back. Each device operation
 * opens a new channel through OpenChannel, sends its command or batch, and closes the client
 * before it judges the result; failures add user-facing messages to Errors. GetConfigurationXML
 * loads parameter metadata into _configParameters and builds a Configuration/GID/SubGID/ItemID
 * tree, and MapDataType rewrites each field value into an application type and format.
 * SaveConfigurationXML walks that tree back and uses UnmapDataType to turn each edited value into
 * the device format. It then sends only the values that differ from the cached device values.
 * _configParameters is shared by both paths and is read again from the device whenever it is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.DeviceConfiguration;
using LORRIVEX.Comms;
using LORRIVEX.Logging;
using LORRIVEX.Comms.Devices.NTG;
using LORRIVEX.Comms.Devices.NTG.Business;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    /// <summary>
    /// Device-specific ConfiguratorBase; all device traffic goes through the NTGClient in
    /// _ntgClient, and Errors collects the messages the caller shows.
    /// </summary>
    public class EmbeddedConfigurator : ConfiguratorBase
    {
        /// <summary>
        /// Parameter metadata from the last read of the device. It is null before the first read
        /// and again after a save batch is sent, which makes SaveConfigurationXML read it anew.
        /// </summary>
        private IList<EmbeddedConfigParameterMetadata> _configParameters;
        /// <summary>
        /// Accepts only hexadecimal digits; because of the * quantifier an empty string also
        /// passes, so an empty HEX_STRING value unmaps successfully.
        /// </summary>
        private Regex _hexStringRegex;
        /// <summary>
        /// Accepts only decimal digits, again including the empty string.
        /// </summary>
        private Regex _numberStringRegex;
        /// <summary>
        /// Replaced by each OpenChannel call that finds matching options; every device method
        /// closes it when it is done.
        /// </summary>
        private NTGClient _ntgClient;
        /// <summary>
        /// Culture for reading and writing values in the device's text format; it names the same
        /// culture as _applicationCultureInfo, so date strings pass between the two under identical
        /// rules.
        /// </summary>
        private CultureInfo _deviceCultureInfo = CultureInfo.GetCultureInfo("de-AT");
        /// <summary>
        /// Culture for the values shown in the XML handed to the application, such as the "G" date
        /// text that MapDataType writes.
        /// </summary>
        private CultureInfo _applicationCultureInfo = CultureInfo.GetCultureInfo("de-AT");

        /// <summary>
        /// Builds the two validation regexes once; no channel is opened here, so _ntgClient stays
        /// null until OpenChannel runs.
        /// </summary>
        public EmbeddedConfigurator (Device deviceInformation) : base(deviceInformation) 
        {
            _hexStringRegex = new Regex("^[0-9a-fA-F]*$");
            _numberStringRegex = new Regex("^\\d*$");
        }

        /// <summary>
        /// Returns true only when the device answers with a first data byte of 0. A failed open, a
        /// missing reply or any other status byte adds an entry to Errors and returns false.
        /// </summary>
        internal override bool Reset ()
        {
            NTGCommand cmd;

            if (!OpenChannel())
            {
                Errors.Add("The connection to the device could not be opened");
                return false;
            }

            // The command carries an empty payload, so only its code is sent as content.
            cmd = new NTGCommand();
            cmd.Code = (ushort)NTGCommands.REGISTER_CLIENT;
            cmd.Data = new byte[] {};

            // A null result from SendCommand is treated below as no response from the device.
            cmd = _ntgClient.SendCommand(cmd, true);

            // The client is closed before the reply is examined, so the status check needs no
            // further channel access.
            _ntgClient.Close(true);

            if (cmd != null)
            {
                // Status byte 0 means success. A nonzero byte, for example 3, is logged as the
                // rejection code, while the user sees only the generic message.
                if (cmd.Data[0] == 0)
                    return true;
                else
                {
                    Errors.Add ("The device rejected the reset request.");
                    ApplicationLogger.LogError("The device rejected the reset request with code " + cmd.Data[0]);
                }
            } else
            {
                Errors.Add("An unknown error occured while resetting the device.");
                ApplicationLogger.LogError("The device did not respond to the reset command.");
            }
            
            return false;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the channel cannot be opened, no reply arrives or the
        /// status byte is nonzero. Callers must check Errors or compare against MinValue to tell a
        /// failure from a real time.
        /// </summary>
        internal override DateTime GetDateTime ()
        {
            NTGCommand cmd;
            // Starts at 0001-01-01 00:00:00, so adding (field - 1) for year, month and day lands
            // exactly on the device's date.
            DateTime retVal = DateTime.MinValue;

            if (!OpenChannel())
            {
                Errors.Add ("The connection to the device could not be opened");
                return retVal;
            }

            cmd = new NTGCommand();
            cmd.Code = (ushort)NTGCommands.GET_DATETIME;
            cmd.Data = new byte[] {};

            cmd = _ntgClient.SendCommand(cmd, true);

            _ntgClient.Close(true);

            if (cmd != null)
            {
                // Reply layout: byte 0 is the status and bytes 1-2 hold the year as an Int16 in
                // the machine's byte order. Bytes 3 through 8 hold month, day, day of week, hour,
                // minute and second.
                if (cmd.Data != null && cmd.Data[0] == 0)
                {
                    // Worked example: year 2024, month 3, day 15 gives MinValue plus 2023 years =
                    // 2024-01-01, plus 2 months = 2024-03-01, plus 14 days = 2024-03-15.
                    retVal = retVal.AddYears(BitConverter.ToInt16(cmd.Data, 1) - 1);
                    retVal = retVal.AddMonths(cmd.Data[3] - 1);
                    retVal = retVal.AddDays(cmd.Data[4] - 1);

                    // Time fields are added without the minus one because they start at 0, so
                    // bytes 8, 30, 5 give 08:30:05.
                    retVal = retVal.AddHours(cmd.Data[6]);
                    retVal = retVal.AddMinutes(cmd.Data[7]);
                    retVal = retVal.AddSeconds(cmd.Data[8]);

                    // Byte 5 is compared with the .NET DayOfWeek number, where Sunday is 0. A
                    // mismatch is only logged, and the computed date is still returned.
                    if ((byte)retVal.DayOfWeek != cmd.Data[5])
                        ApplicationLogger.LogWarning("The day of week returned by the device does not match the DateTime object");
                }
                else
                    Errors.Add ("An unknown error occured while setting the device date");
            }
            else
                Errors.Add ("No response was received from the device");

            return retVal;
        }

        /// <summary>
        /// Sends the fields of dateTime, as given, in the same byte layout GetDateTime reads, minus
        /// the status byte. Returns true only for a reply whose first byte is 0.
        /// </summary>
        internal override bool SetDateTime (DateTime dateTime)
        {
            if (!OpenChannel())
            {
                Errors.Add ("The connection to the device could not be opened");
                return false;
            }

            NTGCommand cmd;
            List<byte> parameters = new List<byte>();

            cmd = new NTGCommand();
            cmd.Code = (ushort)NTGCommands.SET_DATETIME;

            // The year goes out as two bytes in the machine's byte order; on a little-endian host
            // 2024 (0x07E8) becomes E8 07.
            parameters.AddRange(BitConverter.GetBytes(Convert.ToUInt16(dateTime.Year.ToString())));
            parameters.Add(Convert.ToByte(dateTime.Month));
            parameters.Add(Convert.ToByte(dateTime.Day));
            // DayOfWeek is sent as its enum number, Sunday being 0, the same numbering GetDateTime
            // compares against.
            parameters.Add(Convert.ToByte(dateTime.DayOfWeek));
            parameters.Add(Convert.ToByte(dateTime.Hour));
            parameters.Add(Convert.ToByte(dateTime.Minute));
            parameters.Add(Convert.ToByte(dateTime.Second));

            // Payload order is year (2 bytes), month, day, day of week, hour, minute, second, 8
            // bytes in all.
            cmd.Data = parameters.ToArray();

            cmd = _ntgClient.SendCommand(cmd, true);

            _ntgClient.Close(true);

            if (cmd != null)
            {
                if (cmd.Data != null && cmd.Data[0] == 0)
                    return true;
                else
                    Errors.Add ("An unknown error occured while setting the device date");
            }
            else
                Errors.Add ("No response was received from the device");

            return false;
        }

        /// <summary>
        /// Reads all parameter metadata from the device and returns it as an XML string, or an
        /// empty string if the channel cannot be opened. An IOException from the read, or an
        /// ArgumentException for a repeated ID, reaches the caller.
        /// </summary>
        internal override string GetConfigurationXML ()
        {
            XmlDocument doc = new XmlDocument();
            ApplicationLogger.LogInformation("get xml configuration");
            XmlAttribute attrib;

            if (!OpenChannel())
            {
                Errors.Add ("The connection to the device could not be opened");
                return string.Empty;
            }

            // The finally closes the client even when the read throws; the XML is then built from
            // the cached list alone.
            try
            {
                ReadConfigParametersFromDevice();
            }
            finally
            {
                _ntgClient.Close(true);
            }

            // The root and every group node carry TYPE=GROUP and parameter nodes carry TYPE=FIELD;
            // SaveConfigurationXML later selects nodes by that FIELD marker.
            attrib = doc.CreateAttribute("TYPE");
            attrib.Value = "GROUP";
            XmlElement root = doc.CreateElement("Configuration");
            root.Attributes.Append(attrib);
            doc.AppendChild(root);

            // Parameters are handled in the order the device returned them, which sets the order
            // of groups and fields in the XML.
            foreach (EmbeddedConfigParameterMetadata param in _configParameters)
            {
                ApplicationLogger.LogInformation(string.Format("processing parameter: {0}", param.ToString()));
                XmlNode parentNode;		//the node to which the actual parameter node will be attached
                XmlElement nodeToAdd; 	//node that will become the actual field node

                // Each parameter sits three levels below the root, at GID/SubGID/ItemID. The
                // numeric IDs are encoded because XML names cannot start with a digit, so GID 3
                // becomes _x0033_ and 12 becomes _x0031_2.
                parentNode = root;
                parentNode = SelectChildNodeOrCreateIfNotExists(parentNode, XmlConvert.EncodeName(param.GID.ToString()));
                parentNode = SelectChildNodeOrCreateIfNotExists(parentNode, XmlConvert.EncodeName(param.SubGID.ToString()));

                // The ItemID is looked up only under this SubGID, so equal ItemIDs may exist in
                // different subgroups while a repeat within one subgroup is caught.
                nodeToAdd = (XmlElement)parentNode.SelectSingleNode("./" + XmlConvert.EncodeName(param.ItemID.ToString()));

                if (nodeToAdd == null)
                {
                    nodeToAdd = parentNode.OwnerDocument.CreateElement(XmlConvert.EncodeName(param.ItemID.ToString()));
                    parentNode.AppendChild(nodeToAdd);

                    // The name is stored in the TEXT attribute with an [EN] prefix.
                    if (param.IsNameSet)
                    {
                        attrib = nodeToAdd.OwnerDocument.CreateAttribute("TEXT");
                        attrib.Value = "[EN]" + param.Name;
                        nodeToAdd.Attributes.Append(attrib);
                    }

                    attrib = nodeToAdd.OwnerDocument.CreateAttribute("TYPE");
                    attrib.Value = "FIELD";
                    nodeToAdd.Attributes.Append(attrib);

                    // MINVALUE and MAXVALUE are appended even when unset, as empty attributes.
                    // MapDataType relies on that emptiness to fill in the natural limits of the
                    // integer types.
                    attrib = nodeToAdd.OwnerDocument.CreateAttribute("MINVALUE");

                    if (param.IsMinValueSet)
                    {
                        // For the three string types only the first byte of the stored minimum is
                        // written, as a decimal number, so bytes {8, 0} give MINVALUE=8. All other
                        // types go through ConvertValueToString.
                        if (param.ParamType == EmbeddedConfigParameter.ParameterType.NUMBER_STRING
                                || param.ParamType == EmbeddedConfigParameter.ParameterType.PRINTALBE_STRING
                                || param.ParamType == EmbeddedConfigParameter.ParameterType.HEX_STRING)
                        {
                            //PRINTABLE STRING, or HEX_STRING
                            attrib.Value = param.MinimumValue[0].ToString();
                            ApplicationLogger.LogInformation(string.Format("setting max length for this parameter: {0}", attrib.Value));
                        }
                        else
                        {
                            //all other datatypes
                            attrib.Value = EmbeddedConfigParameterMetadata.ConvertValueToString(param.MinimumValue, param.ParamType);
                            ApplicationLogger.LogInformation(string.Format("setting minvalue for this parameter: {0}", attrib.Value));
                        }
                    }

                    nodeToAdd.Attributes.Append(attrib);
                            
                    attrib = nodeToAdd.OwnerDocument.CreateAttribute("MAXVALUE");

                    // Same rule as for MINVALUE: string types take only the first byte of the
                    // maximum, so {20} gives MAXVALUE=20.
                    if (param.IsMaxValueSet)
                    {
                        if (param.ParamType == EmbeddedConfigParameter.ParameterType.NUMBER_STRING
                                || param.ParamType == EmbeddedConfigParameter.ParameterType.PRINTALBE_STRING
                                || param.ParamType == EmbeddedConfigParameter.ParameterType.HEX_STRING)
                        {
                            //PRINTABLE STRING, or HEX_STRING
                            attrib.Value = param.MaximumValue[0].ToString();
                            ApplicationLogger.LogInformation(string.Format("setting max length for this parameter: {0}", attrib.Value));
                        }
                        else
                        {
                            //all other datatypes
                            attrib.Value = EmbeddedConfigParameterMetadata.ConvertValueToString(param.MaximumValue, param.ParamType);
                            ApplicationLogger.LogInformation(string.Format("setting maxvalue for this parameter: {0}", attrib.Value));
                        }
                    }

                    nodeToAdd.Attributes.Append(attrib);

                    attrib = nodeToAdd.OwnerDocument.CreateAttribute("DATATYPE");
                    // DATATYPE first holds the device parameter type name; MapDataType then
                    // replaces it with the application type.
                    attrib.Value = param.ParamType.ToString();
                    nodeToAdd.Attributes.Append(attrib);

                    // READONLY is an empty flag attribute, so only its presence matters.
                    if (param.IsReadOnly)
                    {
                        attrib = doc.CreateAttribute("READONLY");
                        nodeToAdd.Attributes.Append(attrib);
                    }

                    // A parameter the device reports as not yet set shows its default value when
                    // one exists; otherwise the current value is shown.
                    if (param.ParameterNotSetYet && param.IsDefaultValueSet)
                        nodeToAdd.InnerText = EmbeddedConfigParameterMetadata.ConvertValueToString(param.DefaultValue, param.ParamType);
                    else
                        nodeToAdd.InnerText = EmbeddedConfigParameterMetadata.ConvertValueToString(param.Value, param.ParamType);

                    // Runs last, because it reads DATATYPE and the text and may rewrite both,
                    // along with the limit attributes.
                    this.MapDataType(nodeToAdd);
                }
                else
                {
                    // A repeated GID/SubGID/ItemID triple aborts the whole export; the channel is
                    // already closed at this point.
                    ApplicationLogger.LogError(string.Format("a parameter with same gid/subgid/itemid already exists: {0}", param.ToString()));
                    throw new ArgumentException("illegal configuration data received from the client. an ItemId can only occur once in a subgroup");
                }
            }
			
            return XmlFunctions.XmlDocumentToString(doc, true, true);
        }

        /// <summary>
        /// Converts a field's application-side text, in place, back to the device format named by
        /// destinationType, and sets DATATYPE to destinationType only when the text is valid. On
        /// failure the text stays as entered and false is returned. Types not listed in the switch
        /// pass through unchanged and count as success.
        /// </summary>
        internal virtual bool UnmapDataType (XmlElement element, string destinationType)
        {
            uint intVal;
            DateTime dateVal;
            TimeSpan timeSpan;
            bool convertedSuccessfully = true;

            // DATATYPE is ensured up front so the final assignment can index it without a null
            // check.
            this.CreateAttributeIfNotExists(element, "DATATYPE");

            switch (destinationType)
            {
                case "BYTE":
                    // Only non-negative whole numbers parse into a uint, so "-1" and "3.5" fail
                    // here. "300" parses but exceeds 255 and is rejected.
                    convertedSuccessfully = uint.TryParse(element.InnerText, out intVal);
                    if (!(convertedSuccessfully && intVal >= 0) || intVal > Byte.MaxValue)
                        convertedSuccessfully = false;
                    break;
                case "WORD":
                    // Same check with an upper bound of 65535, so "70000" is rejected.
                    convertedSuccessfully = uint.TryParse(element.InnerText, out intVal);
                    if (!(convertedSuccessfully && intVal >= 0) || intVal > UInt16.MaxValue)
                        convertedSuccessfully = false;
                    break;
                case "DWORD":
                    // Any text that uint.TryParse accepts already fits a DWORD, so parsing alone
                    // decides this case.
                    convertedSuccessfully = uint.TryParse(element.InnerText, out intVal);
                    if (!(convertedSuccessfully && intVal >= 0) || intVal > uint.MaxValue)
                        convertedSuccessfully = false;
                    break;
                case "UTCTIME":
                    // The text is read with the application culture and rewritten in the sortable
                    // "s" pattern, for example 2024-03-15T08:30:00.
                    convertedSuccessfully = DateTime.TryParse(element.InnerText, _applicationCultureInfo, System.Globalization.DateTimeStyles.None, out dateVal);
                    if (convertedSuccessfully)
                    {
                        element.InnerText = dateVal.ToString("s", _deviceCultureInfo);
                    }
                    break;
                case "DAYS_SINCE":
                    try
                    {
                        convertedSuccessfully = DateTime.TryParse(element.InnerText, _applicationCultureInfo, System.Globalization.DateTimeStyles.None, out dateVal);
                        if (convertedSuccessfully)
                        {
                            // Whole days since 2001-01-01 with the fraction dropped: 2002-01-01
                            // and noon of that day both give 365. A date one or more whole days
                            // before the base yields a negative count, and the checked cast throws
                            // an OverflowException that is caught below.
                            timeSpan = dateVal.Subtract(new DateTime(2001, 1, 1));
                            element.InnerText = Convert.ToString(checked((uint)timeSpan.TotalDays));
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogError(string.Format("the conversion to DAYS_SINCE failed: {0}", element.InnerText), ex);
                        convertedSuccessfully = false;
                    }
                    break;
                case "SECONDS_SINCE":
                    try
                    {
                        convertedSuccessfully = DateTime.TryParse(element.InnerText, _applicationCultureInfo, System.Globalization.DateTimeStyles.None, out dateVal);
                        if (convertedSuccessfully)
                        {
                            timeSpan = dateVal.Subtract(new DateTime(2001, 1, 1));
                            // Same scheme in seconds: 2001-01-01 01:00:00 gives 3600. Dates before
                            // the base, or more than about 136 years after it, overflow uint and
                            // are caught.
                            element.InnerText = Convert.ToString(checked((uint)timeSpan.TotalSeconds));
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogError(string.Format("the conversion to SECS_SINCE failed: {0}", element.InnerText), ex);
                        convertedSuccessfully = false;
                    }
                    break;
                case "VALUE_LIST":
                    // The selected index and the VALUESLIST attribute are joined again as
                    // index#list, so 2 and abc give 2#abc, the form MapDataType splits apart.
                    if (!element.HasAttribute("VALUESLIST"))
                    {
                        convertedSuccessfully = false;
                    }
                    else
                    {
                        element.InnerText = element.InnerText + "#" + element.Attributes["VALUESLIST"].Value;
                    }
                    break;
                case "HEX_STRING":
                    // Validation only; the text is left unchanged.
                    convertedSuccessfully = _hexStringRegex.Match(element.InnerText).Success;
                    break;
                case "NUMBER_STRING":
                    convertedSuccessfully = this._numberStringRegex.Match(element.InnerText).Success;
                    break;
                case "IPADDRESS":
                    string tmp = string.Empty;
                    string[] parts = element.InnerText.Split(new char[] { '.' });
                    if (parts.Length != 4 || !Array.TrueForAll(parts, part => byte.TryParse(part, out _))) { convertedSuccessfully = false; break; }
                    tmp += Convert.ToInt32(parts[0]).ToString("X2").PadLeft(2, '0');
                    tmp += Convert.ToInt32(parts[1]).ToString("X2").PadLeft(2, '0');
                    tmp += Convert.ToInt32(parts[2]).ToString("X2").PadLeft(2, '0');
                    tmp += Convert.ToInt32(parts[3]).ToString("X2").PadLeft(2, '0');

                    element.InnerText = tmp;
                    break;
            }

            if (convertedSuccessfully)
                element.Attributes["DATATYPE"].Value = destinationType;

            return convertedSuccessfully;
        }

        /// <summary>
        /// Rewrites a field's device type and text, in place, into an application type and format,
        /// the reverse of UnmapDataType. Returns false when the text cannot be converted; the date
        /// branches then substitute the current time.
        /// </summary>
        internal virtual bool MapDataType (XmlElement element)
        {
            XmlAttribute attrib;
            DateTime dtBaseTime;
            bool convertedSuccessfully = false;

            // Without a DATATYPE attribute nothing is changed and false is returned.
            if (element.HasAttribute("DATATYPE"))
            {
                convertedSuccessfully = true;
                attrib = element.Attributes["DATATYPE"];

                ApplicationLogger.LogInformation(string.Format("mapping parameter datatype: {0}", attrib.Value));

                switch (attrib.Value)
                {
                    // Integer types become UINTEGER and get their natural range only where a limit
                    // attribute is missing or empty. A BYTE with no device limits ends up with
                    // MINVALUE=0 and MAXVALUE=255, while a device maximum of 100 is kept.
                    case "BYTE":
                        element.Attributes["DATATYPE"].Value = "UINTEGER";
                    	CreateAttributeIfNotExists(element, "MAXVALUE");
                        SetAttributeValueIfEmptyString(element.Attributes["MAXVALUE"], Byte.MaxValue.ToString());
                    	CreateAttributeIfNotExists(element, "MINVALUE");
                        SetAttributeValueIfEmptyString(element.Attributes["MINVALUE"], "0");    
                        break;
                    case "WORD":
                        element.Attributes["DATATYPE"].Value = "UINTEGER";
                    	CreateAttributeIfNotExists(element, "MAXVALUE");
                        SetAttributeValueIfEmptyString(element.Attributes["MAXVALUE"], UInt16.MaxValue.ToString());
                    	CreateAttributeIfNotExists(element, "MINVALUE");
                        SetAttributeValueIfEmptyString(element.Attributes["MINVALUE"], "0");  
                        break;
                    case "DWORD":
                        element.Attributes["DATATYPE"].Value = "UINTEGER";
                    	CreateAttributeIfNotExists(element, "MAXVALUE");
                        SetAttributeValueIfEmptyString(element.Attributes["MAXVALUE"], UInt32.MaxValue.ToString());
                    	CreateAttributeIfNotExists(element, "MINVALUE");
                        SetAttributeValueIfEmptyString(element.Attributes["MINVALUE"], "0");  
                        break;
                    case "UTCTIME":
                        try
                        {
                            element.Attributes["DATATYPE"].Value = "DATETIME";
                            // Parsed with the device culture and shown in the application's
                            // general "G" pattern. If parsing fails, the current local time is
                            // shown instead and false is returned.
                            dtBaseTime = DateTime.Parse(element.InnerText, _deviceCultureInfo);
                            element.InnerText = dtBaseTime.ToString("G", _applicationCultureInfo);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                            element.InnerText = DateTime.Now.ToString("G", _applicationCultureInfo);
                            convertedSuccessfully = false;
                        }
                        break;
                    case "DAYS_SINCE":
                        try
                        {
                            // The device holds a day count from 2001-01-01, so 365 becomes
                            // 2002-01-01 00:00:00 in "G" form. MINVALUE is set to the base date,
                            // the earliest value the count can express.
                            dtBaseTime = new DateTime(2001, 1, 1);
                            dtBaseTime = dtBaseTime.AddDays(Int32.Parse(element.InnerText));
                            element.InnerText = dtBaseTime.ToString("G", _applicationCultureInfo);
                            this.CreateAttributeIfNotExists(element, "MINVALUE");
                            element.Attributes["MINVALUE"].Value = new DateTime(2001, 1, 1).ToString("G", _applicationCultureInfo);
                            element.Attributes["DATATYPE"].Value = "DATETIME";
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                            element.InnerText = DateTime.Now.ToString("G", _applicationCultureInfo);
                            convertedSuccessfully = false;
                        }
                        break;
                    case "SECONDS_SINCE":
                        try
                        {
                            // Seconds from the same base, so 3600 becomes 2001-01-01 01:00:00. The
                            // type becomes TIME, and MINVALUE holds the base in the "T" long-time
                            // pattern.
                            dtBaseTime = new DateTime(2001, 1, 1);
                            dtBaseTime = dtBaseTime.AddSeconds(Int32.Parse(element.InnerText));
                            element.InnerText = dtBaseTime.ToString("G", _applicationCultureInfo);
                            this.CreateAttributeIfNotExists(element, "MINVALUE");
                            element.Attributes["MINVALUE"].Value = new DateTime(2001, 1, 1).ToString("T", _applicationCultureInfo);
                            element.Attributes["DATATYPE"].Value = "TIME";
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                            element.InnerText = DateTime.Now.ToString("G", _applicationCultureInfo);
                            convertedSuccessfully = false;
                        }
                        break;
                    case "VALUE_LIST":
                        try
                        {
                            element.Attributes["DATATYPE"].Value = "TEXT";
                            this.CreateAttributeIfNotExists(element, "VALUESLIST");

                            // Device text of the form index#list is split at the first #, so 2#abc
                            // yields text 2 and VALUESLIST abc. If there is no #, or it sits at
                            // the very start or end, VALUESLIST stays empty and the text becomes "
                            // # ", and true is still returned.
                            if (element.InnerText.IndexOf("#") != -1 && element.InnerText.IndexOf("#") != 0 && element.InnerText.IndexOf("#") != (element.InnerText.Length - 1))
                            {
                                element.Attributes["VALUESLIST"].Value = element.InnerText.Substring(element.InnerText.IndexOf("#") + 1);
                                element.InnerText = element.InnerText.Substring(0, element.InnerText.IndexOf("#"));
                            }
                            else
                            {
                                ApplicationLogger.LogError(string.Format("could not map datatype for this parameter: {0}", element.InnerText));
                                element.InnerText = " # ";
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                            convertedSuccessfully = false;
                        }
                        break;
                    case "IPADDRESS":
                        try
                        {
                            string tmpIp = string.Empty;
                            // Reads the text as four two-digit hex pairs, the reverse of
                            // UnmapDataType, so C0A8010A becomes 192.168.1.10. Text shorter than
                            // eight characters, or with non-hex pairs, throws; this is logged and
                            // false is returned with the text unchanged.
                            tmpIp += Convert.ToInt32(element.InnerText.Substring(0, 2), 16);
                            tmpIp += "."; 
                            tmpIp += Convert.ToInt32(element.InnerText.Substring(2, 2), 16);
                            tmpIp += ".";
                            tmpIp += Convert.ToInt32(element.InnerText.Substring(4, 2), 16);
                            tmpIp += ".";
                            tmpIp += Convert.ToInt32(element.InnerText.Substring(6, 2), 16);
                            element.InnerText = tmpIp;
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                            convertedSuccessfully = false;
                        }
                        // DATATYPE stays IPADDRESS whether or not the conversion worked.
                        element.Attributes["DATATYPE"].Value = "IPADDRESS";
                        break;
                    case "BOOLEAN":
                        element.Attributes["DATATYPE"].Value = "BOOLEAN";
                        break;
                    // HEX_STRING becomes HEXTEXT. The listed string types and any type not named
                    // here become TEXT.
                    case "HEX_STRING":
                        element.Attributes["DATATYPE"].Value = "HEXTEXT";
                        break;
                    case "NUMBER_STRING":
                    case "PRINT_STR":
                        element.Attributes["DATATYPE"].Value = "TEXT";
                        break;
                    default:
                        element.Attributes["DATATYPE"].Value = "TEXT";
                        break;
                }

            }
            return convertedSuccessfully;
        }

        /// <summary>
        /// Writes the edited values in xmlConfiguration to the device; unchanged and read-only
        /// fields are skipped, and nothing is sent if no value changed. Returns false when the XML
        /// cannot be processed, the channel cannot be opened, or the device stores fewer parameters
        /// than were sent.
        /// </summary>
        internal override bool SaveConfigurationXML (string xmlConfiguration)
        {
            bool retVal = true;
            XmlNodeList fieldNodes = null;
            XmlDocument doc;
            EmbeddedConfigParameter configParameter = null;
            EmbeddedConfigParameterMetadata matchingParameter = null;
            List<Byte[]> byteArraysToSend = new List<Byte[]>();
            int storedParams = 0;

            try
            {
                doc = new XmlDocument();
                // The whole first phase shares one catch. A malformed document or a failed read
                // leaves fieldNodes null, and the second phase then does nothing.
                doc.LoadXml(xmlConfiguration);
				
                // The metadata supplies each field's type and current value. It is null on first
                // use and after each sent batch, so it is read again then.
                if (_configParameters == null)
                {
                    if (!OpenChannel())
                    {
                        Errors.Add("the connection to the device could not be established");
                        return false;
                    }
					
                    ApplicationLogger.LogInformation("config parameters not loaded yet, loading now");
                    try
                    {
                        ReadConfigParametersFromDevice();
                    }
                    finally
                    {
                        _ntgClient.Close(true);
                    }
                }
                
                // Selects parameter nodes at any depth by their TYPE=FIELD marker, the marker
                // GetConfigurationXML writes.
                fieldNodes = doc.SelectNodes("/Configuration//*[@TYPE='FIELD']");
                ApplicationLogger.LogInformation(string.Format("found {0} parameters to load to device", fieldNodes.Count));
            }
            catch (Exception ex)
            {
                Errors.Add("Die XML Konfiguration konnte nicht verarbeitet werden");
                ApplicationLogger.LogError("error processing the xml data", ex);
                retVal = false;
            }

            try
            {
                if (fieldNodes != null)
                {
                    foreach (XmlNode fieldNode in fieldNodes)
                    {
                        if (fieldNode.NodeType == XmlNodeType.Element)
                        {
                            // The IDs come from the element's own name and its two ancestors'
                            // names, not from attributes, so renaming nodes changes which
                            // parameter is written.
                            configParameter = this.CreateConfigParameterForXmlFieldNode((XmlElement)fieldNode);

                            if (configParameter != null)
                            {
                                matchingParameter = null;

                                // Linear search for the metadata with the same GID, SubGID and
                                // ItemID; the first match wins.
                                foreach (EmbeddedConfigParameterMetadata configParam in _configParameters)
                                {
                                    if (configParam.GID == configParameter.GID && configParam.SubGID == configParameter.SubGID && configParam.ItemID == configParameter.ItemID)
                                    {
                                        matchingParameter = configParam;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A node whose IDs cannot be read sets retVal to false and is
                                // skipped, and the loop goes on with the remaining nodes.
                                retVal = false;
                                continue;
                            }
                        }

                        if (matchingParameter != null)
                        {
                            // Read-only fields are never sent, whatever text the XML holds.
                            if (!matchingParameter.IsReadOnly)
                            {
                                // Unmapping rewrites the node's text into the device format in
                                // place, and only a successful conversion can lead to a send.
                                if (this.UnmapDataType((XmlElement)fieldNode, matchingParameter.ParamType.ToString()))
                                {
                                    // ParamType and DataBytes are taken from the device metadata,
                                    // not from the XML, before the text is turned into bytes.
                                    configParameter.ParamType = matchingParameter.ParamType;
                                    configParameter.DataBytes = matchingParameter.DataBytes;
                                    // The change check below compares device-format strings: the
                                    // unmapped text against the current value converted the same
                                    // way. For example, an unchanged BYTE compares "5" with "5"
                                    // and is skipped.
                                    configParameter.Value = EmbeddedConfigParameter.ConvertValueToByteArray(fieldNode.InnerText, configParameter);

                                    //only add parameter to send list if it has actually changed
                                    if (fieldNode.InnerText != EmbeddedConfigParameterMetadata.ConvertValueToString(matchingParameter.Value, matchingParameter.ParamType))
                                    {
                                        // Each changed parameter is serialized here and collected;
                                        // all of them are sent together after the loop.
                                        byteArraysToSend.Add(configParameter.ToByteArray());
                                    }
                                    else
                                        ApplicationLogger.LogInformation("parameter values match, skip sending parameter to device");
                                }
                            }
                            else
                            {
                                ApplicationLogger.LogInformation("parameter readonly, nothing to do");
                            }
                        }
                        else
                        {
                            ApplicationLogger.LogWarning(string.Format("no matching parameter found for {0}", configParameter.ToString()));
                        }
                    }

                    // A new channel is opened for the write, because every earlier channel in this
                    // method was closed.
                    if (byteArraysToSend.Count > 0)
                    {
                        if (!this.OpenChannel())
                        {
                            Errors.Add("the connection to the device could not be established");
                            return false;
                        }
                        // SetConfiguration returns how many parameters the device stored. Success
                        // needs that count to equal the number sent, so 3 of 4 stored gives false.
                        storedParams = _ntgClient.SetConfiguration(byteArraysToSend);
                        _ntgClient.Close(true);
                        // Clearing the cache makes the next save read the values as the device now
                        // holds them.
                        _configParameters = null;
                        retVal = (storedParams == byteArraysToSend.Count);
                        
                        if (!retVal)
                        {
                            Errors.Add ("At least one parameter could not be saved to the device");
                            ApplicationLogger.LogError (_ntgClient.LastError.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("error saving configuration to the embedded device", ex);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Builds a parameter holding only the three IDs of a field node: ItemID from the element's
        /// name, SubGID from its parent's and GID from its grandparent's. Returns null and adds an
        /// error if any of the three is missing or is not a byte.
        /// </summary>
        private EmbeddedConfigParameter CreateConfigParameterForXmlFieldNode(XmlElement element)
        {
            EmbeddedConfigParameter configParameter;
            XmlNode parentNode;
            byte retVal;
            bool goodIds = false;

            configParameter = new EmbeddedConfigParameter();

            parentNode = element;

            // Example: nested names _x0033_/_x0031_2/_x0035_ give GID 3, SubGID 12 and ItemID 5.
            if (this.GetConfigIdFromElementName(element, out retVal))
            {
                configParameter.ItemID = retVal;

                parentNode = parentNode.ParentNode;

                if (parentNode != null && parentNode.NodeType == XmlNodeType.Element && this.GetConfigIdFromElementName((XmlElement)parentNode, out retVal))
                {
                    configParameter.SubGID = retVal;

                    parentNode = parentNode.ParentNode;

                    if (parentNode != null && parentNode.NodeType == XmlNodeType.Element && this.GetConfigIdFromElementName((XmlElement)parentNode, out retVal))
                    {
                        configParameter.GID = retVal;
                        goodIds = true;
                    }
                }
            }
            
            if (goodIds)
            {
                ApplicationLogger.LogInformation(string.Format("created config parameter object from xml element: {0}", configParameter.ToString ()));
                return configParameter;
            }
            else
            {
                Errors.Add("Aus der XML Struktur konnten keine Gruppen IDs, Subgruppen IDs oder Element IDs gelesen werden");
                ApplicationLogger.LogError(string.Format("FAILED to create a config parameter from xml element: {0}", element.OuterXml));
                return null;
            }
        }

        /// <summary>
        /// Decodes an XmlConvert-encoded element name and parses it as a byte, so _x0031_2 yields
        /// 12. Any failure, such as a non-numeric name or a value over 255, returns false with
        /// retVal 0.
        /// </summary>
        private bool GetConfigIdFromElementName(XmlElement element, out byte retVal)
        {
            string nameToConvert;
            bool success = false;
            retVal = 0;
            
            try
            {
                nameToConvert = XmlConvert.DecodeName(element.Name);
                retVal = byte.Parse(nameToConvert);
                success = true;
            }
            catch
            {}

            return success;
        }

        /// <summary>
        /// The client created by the most recent OpenChannel call; null until OpenChannel first
        /// finds matching options.
        /// </summary>
        protected NTGClient NtgClient { get { return _ntgClient; } }

        /// <summary>
        /// Creates a new NTG client over the first CommunicationOptions entry whose mode equals the
        /// device's current mode, and tries to open it. Returns false without creating a client
        /// when no entry matches. The caller must close the client when finished.
        /// </summary>
        protected bool OpenChannel ()
        {
            CommunicationOptions communicationOptions = null;
            bool result = false;

            foreach (CommunicationOptions opt in DeviceInformation.CommunicationOptions)
            {
                if (opt.CommunicationMode == DeviceInformation.CommunicationMode)
                {
                    communicationOptions = opt;
                    break;
                }
            }

            if (communicationOptions != null)
            {
                _ntgClient = new NTGClient(communicationOptions.CreateCommsChannel());
                // Commands go out without a device address, and the address is set to 0.
                _ntgClient.SendDeviceAddress = false;
                _ntgClient.DeviceAddress = 0;

                //try to open
                result = _ntgClient.Open();
                // Waits 100 ms after the open attempt, whether or not it succeeded, before the
                // caller starts sending.
                Thread.Sleep(100);
            }

            return result;
        }

        /// <summary>
        /// Needs an open channel. Replaces _configParameters with a new list before asking the
        /// device, so after a failed read the cache is empty rather than null. Entries that cannot
        /// be decoded are logged and skipped, and the number kept is returned.
        /// </summary>
        private int ReadConfigParametersFromDevice ()
        {
            _configParameters = new List<EmbeddedConfigParameterMetadata>();

            ApplicationLogger.LogInformation("clearing configuration parameters list");

            List<Byte[]> response;
            EmbeddedConfigParameterMetadata parameter;
            NTGDeviceInformation deviceInformation = this._ntgClient.GetConfigurationInformation();

            response = this._ntgClient.GetConfiguration();

            // A null response adds an error and throws IOException; both callers close the channel
            // in a finally, and GetConfigurationXML lets the exception through.
            if (response == null)
            {
            	 Errors.Add ("Could not read the configuration parameters from the device");
                 throw new IOException("could not read the configuration parameters from the device");
            }
			
            // Each byte array describes one parameter, so a null result or an exception affects
            // only that entry.
            foreach (byte[] arr in response)
            {
                try
                {
                    parameter = EmbeddedConfigParameterMetadata.CreateFromByteArray(arr);

                    if (parameter != null)
                    {
                        _configParameters.Add(parameter);
                    }
                    else
                    {
                        ApplicationLogger.LogWarning("A NTG response could not be converted to a configuration parameter. Parameter Index: " + response.IndexOf(arr));
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError("A NTG response could not be converted to a configuration parameter. Parameter Index: " + response.IndexOf(arr), ex);
                }
            }
			
            return _configParameters.Count;
        }

        /// <summary>
        /// Returns the direct child named nodeName, creating it with TYPE=GROUP when absent, so
        /// parameters with the same GID and SubGID share one group node. An exception is logged and
        /// returns whatever was found so far, which may be null.
        /// </summary>
        private XmlNode SelectChildNodeOrCreateIfNotExists(XmlNode searchStart, string nodeName)
        {
            XmlNode retVal = null;

            try
            {
                retVal = searchStart.SelectSingleNode("./" + nodeName);

                if (retVal == null)
                {
                    retVal = searchStart.OwnerDocument.CreateElement(nodeName);
                    searchStart.AppendChild(retVal);

                    XmlAttribute attrib = retVal.OwnerDocument.CreateAttribute("TYPE");
                    attrib.Value = "GROUP";
                    retVal.Attributes.Append(attrib);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError("error creating child node", ex);
            }

            return retVal;
        }

		/// <summary>
		/// A non-empty value is left untouched, so a limit supplied by the device wins over the
		/// default passed in.
		/// </summary>
		private void SetAttributeValueIfEmptyString(XmlAttribute attrib, string value)
		{
			if (attrib.Value == string.Empty)
				attrib.Value = value;
		}
		
		/// <summary>
		/// Appends an empty attribute only when it is missing, so callers can index
		/// Attributes[name] right after without a null check.
		/// </summary>
		private void CreateAttributeIfNotExists(XmlElement element, string attributeName)
		{	
			if (!element.HasAttribute(attributeName))
			{
				XmlAttribute attrib = element.OwnerDocument.CreateAttribute(attributeName);
				element.Attributes.Append(attrib);
			}
		}
    }
}
