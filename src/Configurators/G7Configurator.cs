/*
 * Converts a G7 device's configuration to an XML document and back. Reading asks the device for
 * its group names and links the groups into a tree by their GIDs. It then attaches the cached
 * parameter metadata from ConfigurationParameters to matching groups and serializes the tree from
 * the root group. Saving parses the edited XML, finds each FIELD element's metadata by element
 * name and converts its text back to the device's type with UnmapDataType. It then writes only
 * changed, writable values over Communication. MapDataType is the opposite conversion from device
 * types to display types; both use the culture captured once in _conversionCulture, and
 * Communication and ConfigurationParameters must be set before either direction runs.
 */
using LORRIVEX.Comms.DeviceConfiguration.Configurators.G7;
using LORRIVEX.Comms.Devices.G7.Communication;
using LORRIVEX.Comms.Devices.G7.Helpers;
using LORRIVEX.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    /// <summary>
    /// responsible for whatever has to do with saving and getting the configuration for a G7 device
    /// </summary>
    public class G7Configurator : ConfiguratorBase
    {
        #region fields/props

        /// <summary>
        /// Connection used for every device call; both GetConfigurationXML and SaveConfigurationXML
        /// read IsConnected on it, so it must be non-null before either of them runs.
        /// </summary>
        SideLockCommunication _communication = null;

        /// <summary>
        /// Metadata for each known parameter. GetConfigurationXML hangs these same objects into
        /// groups, and SaveConfigurationXML uses them as the lookup table and as the baseline
        /// values for change detection.
        /// </summary>
        List<G7ConfigParameterMetadata> _configParameters = null;
        List<ConfigurationParameter> _configurationToSave = null;
        /// <summary>
        /// Accepts only hex digits in either case, and also the empty string because of the *
        /// quantifier; for example "0A1f" passes and "0x1F" fails.
        /// </summary>
        Regex _hexStringRegex = new Regex(@"^[0-9a-fA-F]*$");
        /// <summary>
        /// Accepts digit-only text including the empty string; in .NET, \d also matches non-ASCII
        /// Unicode decimal digits.
        /// </summary>
        Regex _numberStringRegex = new Regex(@"^\d*$");

        /// <summary>
        /// Must be assigned before reading or saving; GetConfigIdFromElementName searches this list
        /// in order and the first match wins.
        /// </summary>
        public List<G7ConfigParameterMetadata> ConfigurationParameters
        {
            get { return _configParameters; }
            set { _configParameters = value; }
        }

        /// <summary>
        /// the current instance of the communication; this must be set and alive
        /// </summary>
        public SideLockCommunication Communication
        {
            get { return _communication; }
            set { _communication = value; }
        }

        // the CultureInfo to use for all parsing and converting
        static CultureInfo _conversionCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;

        #endregion fields

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="deviceInformation"></param>
        public G7Configurator(Device deviceInformation)
            : base(deviceInformation)
        {
        }

        #region ConfiguratorBase implementation

        /// <summary>
        /// not supported in G7 devices
        /// </summary>
        /// <returns></returns>
        internal override bool Reset()
        {
            // No device call is made; false is the whole result.
            return false;
        }

        /// <summary>
        /// not supported in G7 devices
        /// </summary>
        /// <returns></returns>
        internal override bool SetDateTime(DateTime dateTime)
        {
            // The dateTime argument is ignored and the device is not contacted.
            return false;
        }

        /// <summary>
        /// not supported in G7 device
        /// </summary>
        /// <returns></returns>
        internal override DateTime GetDateTime()
        {
            // DateTime.MinValue is returned in place of a device time.
            return DateTime.MinValue;
        }

        /// <summary>
        /// returns the current configuration of the device in an xml document;
        /// xml must be serializeable to an Configuration object
        /// </summary>
        /// <returns></returns>
        internal override string GetConfigurationXML()
        {
            // Stays empty unless a root group is found, so a disconnected device, an exception
            // from the group query or an empty group list all give an empty string.
            string retVal = "";

            XmlDocument configDoc = new XmlDocument();

            List<List<int>> gIdsList = _configParameters.Select(x => x.GID).ToList();
            // create UNIQUE list of GIDs
            List<List<int>> uniqueGIDs = G7Comparer.GetUniques<int>(gIdsList);

            List<G7ConfigGroup> allGroups = null;

            Stopwatch sw = Stopwatch.StartNew();

            // get the configuration group names
            if (_communication.IsConnected)
            {
                Dictionary<List<int>, string> configGroups = new Dictionary<List<int>, string>();
                try
                {
                    // The device answers with a dictionary from each group's GID list to its
                    // display name; any exception here is logged at information level and leaves
                    // allGroups null, which leads to the error branch below.
                    configGroups = _communication.GetConfigurationGroupNames();

                    if (configGroups.Count > 0)
                    {
                        allGroups = new List<G7ConfigGroup>();

                        // One G7ConfigGroup is created per dictionary entry in enumeration order,
                        // which is also the order the root search below walks.
                        foreach (KeyValuePair<List<int>, string> val in configGroups)
                        {
                            G7ConfigGroup group = new G7ConfigGroup();
                            group.GID = val.Key;
                            group.Name = val.Value;
                            allGroups.Add(group);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogInformation("-- Could not get configuration group names:  " + ex.Message);
                }
            }

            // all groups should be here...
            ApplicationLogger.LogInformation("-- Linking group objects " + sw.ElapsedMilliseconds);

            // The tree is built only if at least one group came back; otherwise an error is logged
            // and the empty string is returned.
            if (allGroups != null && allGroups.Count > 0)
            {
                #region iterate all groups, check for subgroups/children and create a structure

                // Every ordered pair of groups is tested, n squared checks for n groups, including
                // each group paired with itself, so each group collects every group its
                // IsSubgroupOfMe accepts.
                for (int i = 0; i < allGroups.Count; i++)
                {
                    for (int j = 0; j < allGroups.Count; j++)
                    {
                        if (allGroups[i].IsSubgroupOfMe(allGroups[j]))
                        {
                            allGroups[i].AddChildConfigGroup(allGroups[j]);
                        }
                    }
                }
                #endregion iterate all groups, check

                ApplicationLogger.LogInformation("-- Linking parameter objects " + sw.ElapsedMilliseconds);


                #region iterate all groups, check for matching parameters

                // Each parameter is offered to every group, so the same metadata instance can land
                // in several groups' Parameters lists if more than one group accepts it; the
                // objects are added by reference, not copied.
                for (int i = 0; i < allGroups.Count; i++)
                {
                    for (int j = 0; j < _configParameters.Count; j++)
                    {
                        if (allGroups[i].IsParameterOfMe(_configParameters[j]))
                        {
                            allGroups[i].Parameters.Add(_configParameters[j]);
                        }
                    }
                }
                #endregion

                ApplicationLogger.LogInformation("-- find root node " + sw.ElapsedMilliseconds);


                #region find the root node by searching for a group without a ParentGroup
                G7ConfigGroup rootGroup = null;

                // The first group in list order whose ParentGroup is null becomes the root; if
                // several qualify, the earliest wins.
                for (int i = 0; i < allGroups.Count; i++)
                {
                    if (allGroups[i].ParentGroup == null)
                    {
                        rootGroup = allGroups[i];
                        break;
                    }
                }

                if (rootGroup == null)
                {
                    // Returning here skips the remaining timing logs and gives callers the same
                    // empty result as a failed query.
                    ApplicationLogger.LogError("Could not find the root node of the configuration structure.\r\nDid the device return all parameters? Is the configuration structure correct?");
                    return string.Empty;
                }
                #endregion

                // create the xml from the hierarchical structure;
                // should be valid SmartConfigurator XML!
                ApplicationLogger.LogInformation("-- create xml " + sw.ElapsedMilliseconds);

                // No parent node is passed, and the same culture that MapDataType and
                // UnmapDataType parse with is handed on; the document's InnerXml is the returned
                // string.
                configDoc = rootGroup.ToXML(null, _conversionCulture);
                retVal = configDoc.InnerXml;

                ApplicationLogger.LogInformation("-- all done " + sw.ElapsedMilliseconds);
                sw.Stop();
            }
            else
            {
                ApplicationLogger.LogError("Could not create hierarhical structure!");
            }

            return retVal;
        }

        /// <summary>
        /// data type conversion from a specific type to G7 datatype string
        /// it should be guaranteed that the correct datatype is set before this function is called
        /// so always use the MapDataType to do the conversion from a valid source type!
        /// </summary>
        /// <param name="element">the input element to validate and alter</param>
        /// <param name="destinationType">the type to check against, must be a valid type</param>
        /// <returns>true, OK, false, FAILED VALIDATION</returns>
        internal virtual bool UnmapDataType(XmlElement element, string destinationType)
        {
            // Starts true so that any destinationType not listed in the switch, such as BOOLEAN,
            // passes unchanged and is simply written into DATATYPE at the end.
            bool valid = true;

            uint number;
            DateTime date;
            TimeSpan timespan;

            // Guarantees DATATYPE exists so the final assignment cannot hit a missing attribute; a
            // newly created one stays empty if validation fails.
            CreateAttributeIfNotExists(element, "DATATYPE");

            switch (destinationType)
            {
                case "BYTE":
                    {
                        // Only checks that the text parses as an unsigned number that fits a byte:
                        // "255" passes, while "256", "-1" and "abc" fail; the text itself is not
                        // rewritten.
                        valid = uint.TryParse(element.InnerText, out number);
                        if (!valid || (number < 0 || number > byte.MaxValue)) valid = false;
                    }
                    break;
                case "WORD":
                    {
                        // Same check with a limit of 65535, so "65535" passes and "65536" fails.
                        valid = uint.TryParse(element.InnerText, out number);
                        if (!valid || (number < 0 || number > ushort.MaxValue)) valid = false;
                    }
                    break;
                case "DWORD":
                    {
                        // Here the uint parse alone decides, so any value from 0 to 4294967295
                        // passes.
                        valid = uint.TryParse(element.InnerText, out number);
                        if (!valid || (number < 0 || number > uint.MaxValue)) valid = false;
                    }
                    break;
                case "UTCTIME":
                    {
                        // Display text is parsed with the shared culture and rewritten in the
                        // sortable "s" form, for example 2001-01-11T12:00:00; text that does not
                        // parse leaves the element unchanged and returns false.
                        valid = DateTime.TryParse(element.InnerText, _conversionCulture.DateTimeFormat, DateTimeStyles.None, out date);
                        if (valid) element.InnerText = date.ToString("s", _conversionCulture.DateTimeFormat);
                    }
                    break;
                case "DAYS_SINCE":
                    {
                        try
                        {
                            valid = DateTime.TryParse(element.InnerText, _conversionCulture.DateTimeFormat, DateTimeStyles.None, out date);
                            if (valid)
                            {
                                // Days are counted from 1 January 2001. 11 January 2001 gives 10,
                                // and 11 January 2001 12:00 gives 10.5, which the uint cast
                                // truncates to 10.
                                timespan = date.Subtract(new DateTime(2001, 1, 1));

                                // The checked cast throws OverflowException for a date one or more
                                // whole days before 2001; the catch below turns that into false.
                                element.InnerText = Convert.ToString(checked((uint)timespan.TotalDays));
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError(string.Format("the conversion to DAYS_SINCE failed: {0}", element.InnerText), ex);
                            valid = false;
                        }
                    }
                    break;
                case "SECONDS_SINCE":
                    {
                        try
                        {
                            valid = DateTime.TryParse(element.InnerText, _conversionCulture.DateTimeFormat, DateTimeStyles.None, out date);
                            if (valid)
                            {
                                // Seconds are counted from 1 January 2001 00:00, so 00:01:00 on
                                // that day gives 60.
                                timespan = date.Subtract(new DateTime(2001, 1, 1));

                                // Dates a second or more before the start, or more than about 136
                                // years after it, fall outside the uint range; the checked cast
                                // then throws and the result is false.
                                element.InnerText = Convert.ToString(checked((uint)timespan.TotalSeconds));
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError(string.Format("the conversion to SECS_SINCE failed: {0}", element.InnerText), ex);
                            valid = false;
                        }
                    }
                    break;
                case "VALUE_LIST":
                    {
                        // The list that MapDataType moved into VALUESLIST is appended after a '#',
                        // rebuilding the device form: text "abc" with VALUESLIST "def" becomes
                        // "abc#def". Without the attribute the element fails.
                        if (!element.HasAttribute(("VALUESLIST")))
                        {
                            valid = false;
                        }
                        else
                        {
                            element.InnerText += "#" + element.Attributes["VALUESLIST"].Value;
                        }
                    }
                    break;
                case "HEX_STRING":
                    {
                        // Match only validates; the text is kept as typed.
                        valid = _hexStringRegex.Match(element.InnerText).Success;
                    }
                    break;
                case "NUMBER_STRING":
                    {
                        valid = _numberStringRegex.Match(element.InnerText).Success;
                    }
                    break;
                case "IPADDRESS":
                    {
                        string val = string.Empty;
                        string[] values = element.InnerText.Split('.');
                        if (values.Length != 4 || !Array.TrueForAll(values, part => byte.TryParse(part, out _))) { valid = false; break; }

                        val += Convert.ToInt32(values[0]).ToString("X2").PadLeft(2, '0');
                        val += Convert.ToInt32(values[1]).ToString("X2").PadLeft(2, '0');
                        val += Convert.ToInt32(values[2]).ToString("X2").PadLeft(2, '0');
                        val += Convert.ToInt32(values[3]).ToString("X2").PadLeft(2, '0');

                        element.InnerText = val;
                    }
                    break;
            }

            if (valid)
            {
                // The device type is written only on success, so after a failure DATATYPE keeps
                // its previous value or the empty value it was just created with.
                element.Attributes["DATATYPE"].Value = destinationType;
            }

            return valid;
        }

        /// <summary>
        /// checks the internal datatypes of an element (guesses the datatype)
        /// </summary>
        /// <param name="element">the element to be checked</param>
        /// <returns>true, OK, false, wrong DATATYPE and could not be mapped to a valid G7 datatype</returns>
        internal virtual bool MapDataType(XmlElement element)
        {
            XmlAttribute att;
            DateTime date;

            // Starts false, so an element without a DATATYPE attribute returns false and is left
            // untouched.
            bool valid = false;

            if (element.HasAttribute("DATATYPE"))
            {
                valid = true;

                att = element.Attributes["DATATYPE"];

                ApplicationLogger.LogInformation(string.Format("mapping parameter datatype: {0}", att.Value));

                // Device types are renamed to display types. BYTE, WORD and DWORD become UINTEGER
                // with range bounds, and the time types become DATETIME or TIME. String and list
                // types become TEXT or HEXTEXT, IPADDRESS keeps its name but gets dotted text, and
                // unknown types become TEXT.
                switch (att.Value)
                {
                    case "BYTE":
                        {
                            att.Value = "UINTEGER";

                            CreateAttributeIfNotExists(element, "MAXVALUE");
                            // Bounds are filled in only when missing or empty, so limits already
                            // on the element take precedence over the byte range 0 to 255.
                            SetAttributeValueIfEmptyString(element.Attributes["MAXVALUE"], byte.MaxValue.ToString());

                            CreateAttributeIfNotExists(element, "MINVALUE");
                            SetAttributeValueIfEmptyString(element.Attributes["MINVALUE"], byte.MinValue.ToString());
                        }
                        break;
                    case "WORD":
                        {
                            att.Value = "UINTEGER";

                            CreateAttributeIfNotExists(element, "MAXVALUE");
                            // Same pattern with the WORD range 0 to 65535.
                            SetAttributeValueIfEmptyString(element.Attributes["MAXVALUE"], ushort.MaxValue.ToString());

                            CreateAttributeIfNotExists(element, "MINVALUE");
                            SetAttributeValueIfEmptyString(element.Attributes["MINVALUE"], ushort.MinValue.ToString());
                        }
                        break;
                    case "DWORD":
                        {
                            att.Value = "UINTEGER";

                            CreateAttributeIfNotExists(element, "MAXVALUE");
                            // Same pattern with the DWORD range 0 to 4294967295.
                            SetAttributeValueIfEmptyString(element.Attributes["MAXVALUE"], uint.MaxValue.ToString());

                            CreateAttributeIfNotExists(element, "MINVALUE");
                            SetAttributeValueIfEmptyString(element.Attributes["MINVALUE"], uint.MinValue.ToString());
                        }
                        break;
                    case "UTCTIME":
                        {
                            try
                            {
                                // DATATYPE is switched before parsing, so even when parsing fails
                                // the element ends up as DATETIME holding the current local time.
                                element.Attributes["DATATYPE"].Value = "DATETIME";
                                // DateTime.Parse throws on unparsable text, which the catch
                                // handles; a parsed value is shown in the shared culture's general
                                // "G" pattern.
                                date = DateTime.Parse(element.InnerText, _conversionCulture.DateTimeFormat);
                                element.InnerText = date.ToString("G", _conversionCulture.DateTimeFormat);
                            }
                            catch (Exception ex)
                            {
                                ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                                element.InnerText = DateTime.Now.ToString("G", _conversionCulture.DateTimeFormat);
                                valid = false;
                            }
                        }
                        break;
                    case "DAYS_SINCE":
                        {
                            try
                            {
                                date = new DateTime(2001, 1, 1);
                                // The text is a day count from 1 January 2001, so "10" displays as
                                // 11 January 2001 00:00:00 in the "G" pattern; non-integer text
                                // makes int.Parse throw.
                                date = date.AddDays(int.Parse(element.InnerText));
                                element.InnerText = date.ToString("G", _conversionCulture.DateTimeFormat);

                                CreateAttributeIfNotExists(element, "MINVALUE");
                                // MINVALUE is overwritten with the 2001 start date even if it was
                                // already set, unlike the integer types, which keep existing
                                // bounds.
                                element.Attributes["MINVALUE"].Value = new DateTime(2001, 1, 1).ToString("G", _conversionCulture.DateTimeFormat);

                                // DATATYPE changes last, so on failure it stays DAYS_SINCE while
                                // the text is replaced with the current time.
                                element.Attributes["DATATYPE"].Value = "DATETIME";
                            }
                            catch (Exception ex)
                            {
                                ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                                element.InnerText = DateTime.Now.ToString("G", _conversionCulture.DateTimeFormat);
                                valid = false;
                            }
                        }
                        break;
                    case "SECONDS_SINCE":
                        {
                            try
                            {
                                date = new DateTime(2001, 1, 1);
                                // The text is a second count from 1 January 2001 00:00, so "60"
                                // displays as 00:01:00 on that date. int.Parse caps the count at
                                // int.MaxValue, so larger uint values throw and fall into the
                                // catch.
                                date = date.AddSeconds(int.Parse(element.InnerText));
                                element.InnerText = date.ToString("G", _conversionCulture.DateTimeFormat);

                                CreateAttributeIfNotExists(element, "MINVALUE");
                                // Only the time part is used for the minimum, through the "T"
                                // pattern, while the value itself uses the full "G" pattern.
                                element.Attributes["MINVALUE"].Value = new DateTime(2001, 1, 1).ToString("T", _conversionCulture.DateTimeFormat);

                                element.Attributes["DATATYPE"].Value = "TIME";
                            }
                            catch (Exception ex)
                            {
                                ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                                element.InnerText = DateTime.Now.ToString("G", _conversionCulture.DateTimeFormat);
                                valid = false;
                            }
                        }
                        break;
                    case "VALUE_LIST":
                        {
                            try
                            {
                                // TEXT is set and VALUESLIST is guaranteed before the text is
                                // inspected, so both exist even when splitting fails.
                                element.Attributes["DATATYPE"].Value = "TEXT";
                                CreateAttributeIfNotExists(element, "VALUESLIST");

                                // check if there is a valueslist in the element that was parsed
                                if (element.InnerText.IndexOf("#") != -1)
                                {
                                    // The first '#' must be neither the first nor the last
                                    // character: "abc#def" becomes text "abc" with VALUESLIST
                                    // "def", and any further '#' stays inside the list.
                                    if (element.InnerText.IndexOf("#") != 0 && element.InnerText.IndexOf("#") != (element.InnerText.Length) - 1)
                                    {
                                        element.Attributes["VALUESLIST"].Value = element.InnerText.Substring(element.InnerText.IndexOf("#") + 1);

                                        element.InnerText = element.InnerText.Substring(0, element.InnerText.IndexOf("#"));
                                    }
                                    else
                                    {
                                        // A '#' at either end replaces the text with the " # "
                                        // placeholder and fails the mapping.
                                        ApplicationLogger.LogError(string.Format("could not map datatype for this parameter: {0}", element.InnerText));
                                        element.InnerText = " # ";
                                        valid = false;
                                    }
                                }
                                else
                                {
                                    // Text with no '#' at all gets the same placeholder and
                                    // failure.
                                    ApplicationLogger.LogError(string.Format("could not map datatype for this parameter: {0}", element.InnerText));
                                    element.InnerText = " # ";
                                    valid = false;
                                }

                            }
                            catch (Exception ex)
                            {
                                ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                                valid = false;
                            }
                        }
                        break;
                    case "IPADDRESS":
                        {
                            try
                            {
                                string val = string.Empty;

                                val += Convert.ToInt32(element.InnerText.Substring(0, 2), 16);
                                val += ".";
                                val += Convert.ToInt32(element.InnerText.Substring(2, 2), 16);
                                val += ".";
                                val += Convert.ToInt32(element.InnerText.Substring(4, 2), 16);
                                val += ".";
                                val += Convert.ToInt32(element.InnerText.Substring(6, 2), 16);

                                element.InnerText = val;
                            }
                            catch (Exception ex)
                            {
                                ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                                valid = false;
                            }
                        }
                        break;
                    case "BOOLEAN":
                        {
                            // The name is kept as it is; the assignment writes back the same
                            // value.
                            att.Value = "BOOLEAN";
                        }
                        break;
                    case "HEX_STRING":
                        {
                            att.Value = "HEXTEXT";
                        }
                        break;
                    case "NUMBER_STRING":
                    // NUMBER_STRING and PRINT_STR share the TEXT branch; the digit-only rule is
                    // enforced only on the way back, in UnmapDataType.
                    case "PRINT_STR":
                        {
                            att.Value = "TEXT";
                        }
                        break;
                    default:
                        {
                            // this datatype is not mapped here...
                            // so just save everything to TEXT
                            att.Value = "TEXT";
                        }
                        break;
                }
            }

            return valid;
        }

        /// <summary>
        /// save the configuration back to the device
        /// the XML must be in the correct format, has to match the schema
        /// </summary>
        /// <param name="xmlConfiguration"></param>
        /// <returns></returns>
        internal override bool SaveConfigurationXML(string xmlConfiguration)
        {
            // Starts true and is cleared by a parse failure, an unmatched FIELD element, a failed
            // device write or an exception; fields that UnmapDataType rejects do not clear it.
            bool retVal = true;
            XmlNodeList fieldNodes = null;
            XmlDocument configDoc;
            G7ConfigParameterMetadata cfgParam = null;
            List<G7ConfigParameterMetadata> cfgParams = new List<G7ConfigParameterMetadata>();

            try
            {
                configDoc = new XmlDocument();
                // LoadXml throws on malformed text; the catch then leaves fieldNodes null, so the
                // second block does nothing and false is returned.
                configDoc.LoadXml(xmlConfiguration);

                // check the device's communication
                if (!_communication.IsConnected)
                {
                    // A closed connection is only logged here; nodes are still collected, and the
                    // connection is checked again before any write.
                    ApplicationLogger.LogError("Config parameters not loaded.");
                }

                // get all parameter nodes, those are all FIELD elements
                fieldNodes = configDoc.SelectNodes( "/Configuration//*[@TYPE='FIELD']");
                // fieldNodes holds every element with TYPE="FIELD" at any depth below a root
                // element named Configuration; a root with another name yields zero nodes.
                ApplicationLogger.LogInformation(string.Format("found {0} parameters to load to device", fieldNodes.Count));
            }
            catch (Exception ex)
            {
                // Errors receives a fixed message, while the exception detail goes to the log.
                Errors.Add("Die XML Konfiguration konnte nicht verarbeitet werden");
                ApplicationLogger.LogError("error processing the xml data", ex);
                retVal = false;
            }

            try
            {
                // iterate all FIELD elements and save them back to the config parameter array,
                if (fieldNodes != null)
                {
                    #region serialize and save to parameters array
                    foreach (XmlNode node in fieldNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            // The lookup returns a detached copy of the matching metadata, or null
                            // for a self-closing or unknown element; null marks the whole save as
                            // failed but lets the other fields continue.
                            cfgParam = CreateConfigParameterForXmlFieldNode((XmlElement)node);
                            if (cfgParam == null) { retVal = false; continue; }

                            // turn the mapped text (dates, ip addresses, value lists) back into the device's form
                            if (!UnmapDataType((XmlElement)node, cfgParam.ParamType.ToString()))
                                continue;

                            // By this point UnmapDataType has rewritten the element text into the
                            // device's form, checked against the metadata's ParamType rather than
                            // the element's DATATYPE. Both the edited text and the cached device
                            // value are converted to the same runtime type so that != compares
                            // them as values.
                            dynamic originalValue = G7ConfigParameter.ConvertValueToMatchingDataType(node.InnerText, cfgParam.ParamType);
                            dynamic newValue = G7ConfigParameter.ConvertValueToMatchingDataType(cfgParam.ParameterValue, cfgParam.ParamType);

                            // save back only if old && new value are different
                            if (originalValue != newValue)
                            {
                                // Only differing values are queued, and the converted edited value
                                // replaces the copy's ParameterValue; the shared
                                // ConfigurationParameters entry keeps its old value.
                                cfgParam.ParameterValue = originalValue;
                                cfgParams.Add(cfgParam);
                            }
                        }
                    }

                    #endregion serialize parameters

                    // now save them back...
                    if (cfgParams.Count > 0)
                    {
                        // Writes happen only while the device is still connected; otherwise
                        // nothing is written and only an error is logged.
                        if (_communication.IsConnected)
                        {
                            // save back to device
                            _configurationToSave = new List<ConfigurationParameter>();

                            #region serialize parameters back to device
                            foreach (var item in cfgParams)
                            {
                                // Read-only parameters are skipped without any message, even if
                                // their value changed in the XML.
                                if (!item.ReadOnly)
                                {
                                    ConfigurationParameter newParam = new ConfigurationParameter()
                                    {
                                        GID = item.GID,
                                        ItemId = item.ItemID,
                                        Value = item.ParameterValue,
                                    };
                                    // Each parameter is written in its own call; &= keeps writing
                                    // after a failure while making the final result false.
                                    retVal &= _communication.WriteConfiguration(newParam);
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            ApplicationLogger.LogError("Communication chanel to the device has been closed!");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception during conversion or writing ends the loop, so fields or parameters
                // after it are not processed or written.
                ApplicationLogger.LogError("error saving configuration to the embedded device", e);
                retVal = false;
            }

            return retVal;
        }
        #endregion ConfiguratorBase implementation

        #region helper functions

        /// <summary>
        /// creates a config parameter from the matching xml element;
        /// the element name is used to look up the parameter
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private G7ConfigParameterMetadata CreateConfigParameterForXmlFieldNode(XmlElement element)
        {
            // Replaced by the match on success; this fresh object itself is never returned.
            G7ConfigParameterMetadata param = new G7ConfigParameterMetadata();

            bool isOk = false;

            // IsEmpty is true for an element written as a self-closing tag such as <Speed/>, so
            // such elements are rejected without a lookup.
            if (!element.IsEmpty)
            {
                G7ConfigParameterMetadata m;
                if (GetConfigIdFromElementName(element, out m))
                {
                    param = m;
                    isOk = true;
                }
            }
                
            if (isOk)
            {
                // correct datatype is used in cfg param object
                LORRIVEX.Logging.ApplicationLogger.LogInformation(string.Format("created config parameter object from xml element: {0}", param.ToString()));

                return param;
            }
            else
            {
                // Every failed element adds the same fixed text to Errors, while the log gets the
                // element's full markup.
                Errors.Add( "FAILED to create a config parameter from xml element!" );
                ApplicationLogger.LogError(string.Format("FAILED to create a config parameter from xml element: {0}", element.OuterXml));
            }

            return null;
        }

        /// <summary>
        /// takes the name of an XmlElement and searches the ConfigurationParameter object array of the configurator;
        /// the decoded element name in lower case is compared with the lower-case parameter name without spaces (or without '#')
        /// </summary>
        /// <param name="element">the element whose name is searched for</param>
        /// <param name="retVal">a copy of the matching config parameter or null in case there was no such parameter</param>
        /// <returns>true if a matching parameter was found</returns>
        private bool GetConfigIdFromElementName(XmlElement element, out G7ConfigParameterMetadata retVal)
        {
            retVal = null;
            G7ConfigParameterMetadata newObject = null;

            try
            {
                // spaces don't count
                string decodedName = XmlConvert.DecodeName(element.Name).ToLower();

                // DecodeName turns escapes such as _x0020_ back into characters before
                // lowercasing. The first pass compares against parameter names with spaces
                // removed, so element MaxSpeed matches parameter "Max Speed".
                newObject = this.ConfigurationParameters
                    .Where(x => decodedName == (x.Name.Contains(" ") ? x.Name.Replace(" ", "").ToLower() : x.Name.ToString().ToLower()))
                    .FirstOrDefault();

                if (newObject == null)
                {
                    // Only when no name matched with spaces removed are names retried with '#'
                    // removed instead, so element Port1 matches "Port#1"; no pass removes both a
                    // space and a '#' from the same name.
                    newObject = this.ConfigurationParameters
                        .Where(x => decodedName == (x.Name.Contains("#") ? x.Name.Replace("#", "").ToLower() : x.Name.ToString().ToLower()))
                        .FirstOrDefault();
                }

                if (newObject != null)
                {
                    // A new object with each listed property assigned from the match is returned,
                    // so the caller can change its ParameterValue without touching
                    // ConfigurationParameters.
                    retVal = new G7ConfigParameterMetadata();
                    retVal.GID = newObject.GID;
                    retVal.ItemID = newObject.ItemID;
                    retVal.Name = newObject.Name;
                    retVal.DefaultValue = newObject.DefaultValue;
                    retVal.HelpID = newObject.HelpID;
                    retVal.MaxValue = newObject.MaxValue;
                    retVal.MinValue = newObject.MinValue;
                    retVal.ReadOnly = newObject.ReadOnly;
                    retVal.ParamType = newObject.ParamType;
                    retVal.ParameterValue = newObject.ParameterValue;
                    retVal.ValueList = newObject.ValueList;
                    
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, for example from a parameter with a null Name or an unset
                // ConfigurationParameters, are logged and reported as no match.
                ApplicationLogger.LogError("Couldn not decode name", ex);
            }

            retVal = null;
            return false;
        }

        /// <summary>
        /// tries to select a node in the given document, if it doesnt exist, it will create it
        /// NO CHECK OF THE RETURN VALUE!
        /// </summary>
        /// <param name="searchStart">cannot be null</param>
        /// <param name="nodeName">name of the node to search for/create</param>
        private XmlNode SelectChildNodeOrCreateIfNotExists(XmlNode searchStart, string nodeName)
        {
            XmlNode grp = null;

            try
            {
                // search for it
                grp = searchStart.SelectSingleNode(@"./" + nodeName);

                // not found, lets create it
                if (grp == null)
                {
                    // nodeName is used both as an XPath step and as an element name, so it must be
                    // valid for both. The relative ./ search finds only direct children, and a new
                    // element is appended as the last child.
                    grp = searchStart.OwnerDocument.CreateElement(nodeName);

                    // append it
                    searchStart.AppendChild(grp);

                    // add the type to all groups
                    XmlAttribute type = grp.OwnerDocument.CreateAttribute("TYPE");
                    // Each created node is tagged TYPE="GROUP", the attribute that
                    // SaveConfigurationXML filters on with the value FIELD.
                    type.Value = "GROUP";
                    grp.Attributes.Append(type);
                }
            }
            catch (Exception ex)
            {
                LORRIVEX.Logging.ApplicationLogger.LogError("error creating child node", ex);
            }

            // After an exception the logged error is the only signal, and the result may then be
            // null.
            return grp;
        }

        private void SetAttributeValueIfEmptyString(XmlAttribute attrib, string value)
        {
            // Only an exactly empty value counts as unset, so a whitespace value or an explicit
            // "0" is kept.
            if (attrib.Value == string.Empty)
                attrib.Value = value;
        }

        internal static void CreateAttributeIfNotExists(XmlElement element, string attributeName)
        {
            // The appended attribute has an empty value, which SetAttributeValueIfEmptyString
            // treats as unset; attributes that already exist keep their value.
            if (!element.HasAttribute(attributeName))
                element.Attributes.Append(element.OwnerDocument.CreateAttribute(attributeName));
        }

        #endregion helper functions
    }
}
