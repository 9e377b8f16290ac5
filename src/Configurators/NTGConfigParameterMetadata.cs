/*
 * Parses one binary parameter descriptor into an object whose presence and access flags live in a
 * single state byte, then renders it as an XML element for an editor. CreateFromByteArray walks
 * the array with a cursor. It reads the header, the state byte and an optional help id, then name,
 * minimum, maximum and default sections that exist only when their state bits are set, and finally
 * the current value. ToXML writes identifiers, limits and the default as attributes and the
 * current or default value as text, using ConvertValueToString to turn raw big-endian bytes into
 * text. MapDataType runs last, because it reads that text and those limits to rewrite DATATYPE
 * into editor types and reshape dates, IP addresses and option lists.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using LORRIVEX.Utils;
using LORRIVEX.Comms.Devices.NTG.Business;
using LORRIVEX.Logging;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    public class NTGConfigParameterMetadata : NTGConfigParameter
    {
        /// <summary>
        /// Attribute names shared by ToXML, which writes the limits, and MapDataType, which fills
        /// empty limits or converts day and second counts in them into dates.
        /// </summary>
        const string _maxValueAttribute = "MAXVALUE";
        const string _minValueAttribute = "MINVALUE";

        /// <summary>
        /// Packed flags taken from the descriptor. Bit 0 is must-be-set, bit 1 not-set-yet, bit 2
        /// minimum present, bit 3 maximum present, bit 4 default present, bit 5 read-only and bit 6
        /// name present. For example 0x5C sets bits 2, 3, 4 and 6, so the parser reads a name,
        /// minimum, maximum and default. The Name and limit setters keep bits 2, 3, 4 and 6 in step
        /// with their fields.
        /// </summary>
        private byte _state = 0x00;

        /// <summary>
        /// Three-byte help identifier read only in the extended layout; it stays 0 otherwise and is
        /// always written as the HELPID attribute.
        /// </summary>
        private uint _helpId;
        public uint HelpId { get { return _helpId; } set { _helpId = value; } }


        private string _name = string.Empty;
        /// <summary>
        /// Trims whitespace on every assignment and sets or clears bit 6 by whether anything is
        /// left, so IsNameSet follows the last value assigned.
        /// </summary>
        internal string Name
        {
            set
            {
                _name = value.Trim();
                SetStateBit(6, _name != string.Empty);
            }
            get
            {
                return _name;
            }
        }

        internal bool IsNameSet
        {
            get
            {
                return GetStateBit(6);
            }
        }

        /// <summary>
        /// The presence flags come from the descriptor's state byte before any section is read, and
        /// they decide which sections CreateFromByteArray consumes and which attributes ToXML
        /// fills.
        /// </summary>
        internal bool IsMinValueSet
        {
            get
            {
                return GetStateBit(2);
            }
        }

        internal bool IsMaxValueSet
        {
            get
            {
                return GetStateBit(3);
            }
        }

        internal bool IsDefaultValueSet
        {
            get
            {
                return GetStateBit(4);
            }
        }

        private byte[] _minValue = null;
        /// <summary>
        /// Raw minimum bytes, still in wire order; assigning null clears bit 2, and ToXML then
        /// writes an empty MINVALUE.
        /// </summary>
        internal byte[] MinimumValue
        {
            set
            {
                _minValue = value;
                SetStateBit(2, _minValue != null);
            }

            get
            {
                return _minValue;
            }
        }

        private byte[] _maxValue = null;
        /// <summary>
        /// Raw maximum bytes; for LINE_LIST they have the same length as the minimum section.
        /// </summary>
        internal byte[] MaximumValue
        {
            set
            {
                _maxValue = value;
                SetStateBit(3, _maxValue != null);
            }

            get
            {
                return _maxValue;
            }
        }

        private byte[] _defaultValue = null;
        /// <summary>
        /// Raw default bytes; ToXML shows them as the element text when bit 1 says the parameter
        /// has not been set yet.
        /// </summary>
        internal byte[] DefaultValue
        {
            set
            {
                _defaultValue = value;
                SetStateBit(4, _defaultValue != null);
            }

            get
            {
                return _defaultValue;
            }
        }

        /// <summary>
        /// Bit 5; when set, ToXML adds READONLY="true", otherwise it writes no READONLY attribute
        /// at all.
        /// </summary>
        internal bool IsReadOnly
        {
            get
            {
                return GetStateBit(5);
            }
        }

        /// <summary>
        /// Bit 1; when set and a default exists, ToXML shows the default instead of the current
        /// value.
        /// </summary>
        internal bool ParameterNotSetYet
        {
            get
            {
                return GetStateBit(1);
            }
        }

        /// <summary>
        /// Bit 0, taken as-is from the descriptor's state byte.
        /// </summary>
        internal bool ParameterMustBeSet
        {
            get
            {
                return GetStateBit(0);
            }
        }

        /// <summary>
        /// Internal, so instances come from CreateFromByteArray, which fills the base class fields
        /// and the state byte.
        /// </summary>
        internal NTGConfigParameterMetadata() : base() { }

        /// <summary>
        /// Uses the extended layout, in which the group id carries its own length byte and a help
        /// id follows the state byte.
        /// </summary>
        public static NTGConfigParameterMetadata CreateFromByteArray(byte[] data)
        {
            return CreateFromByteArray(data, true);
        }

        /// <summary>
        /// Reads the descriptor in one forward pass, moving cursor past each field in turn; every
        /// offset depends on the lengths before it, so the sections cannot be reordered. Arrays
        /// under 7 bytes return null without throwing, and any read past the end inside the try
        /// surfaces as an ArgumentException wrapping the original error. The short layout has a
        /// fixed two-byte group id and no help id.
        /// </summary>
        public static NTGConfigParameterMetadata CreateFromByteArray(byte[] data, bool extendedNtgProtocolVersion)
        {
            NTGConfigParameterMetadata p = null;
            byte[] buffer;
            int cursor;
            // Length of each minimum and maximum section; for string and list types it differs
            // from DataBytes.
            int valueDataLength = 0;

            // A descriptor shorter than this yields null, not an exception, so callers must check
            // the result.
            if (data.Length >= 7)
            {
                try
                {
                    p = new NTGConfigParameterMetadata();

                    // parse header
                    if (extendedNtgProtocolVersion)
                    {
                        // The first byte is the group id length; for example data[0] = 3 copies
                        // bytes 1 to 3 and leaves the cursor at 4, on the item id.
                        p.GID = new byte[data[0]];
                        Array.Copy(data, 1, p.GID, 0, data[0]);
                        cursor = data[0] + 1;
                    }
                    else
                    {
                        p.GID = new byte[2];
                        Array.Copy(data, 0, p.GID, 0, 2);
                        cursor = 2;
                    }

                    p.ItemID = data[cursor++];
                    p.ParamType = (NTGConfigurationDataType)data[cursor++];

                    // boolean parameter
                    if (p.ParamType == NTGConfigurationDataType.BOOLEAN)
                        p.DataBytes = 1;

                    // no data bytes for list types
                    else if ((p.ParamType == NTGConfigurationDataType.LIST) || (p.ParamType == NTGConfigurationDataType.LINE_LIST))
                        p.DataBytes = 0;
                    else
                        p.DataBytes = data[cursor];
                    // The data byte count position is always consumed, even for BOOLEAN, LIST and
                    // LINE_LIST where the byte found there is ignored. This keeps the state byte
                    // at a fixed offset after the type.
                    cursor++;

                    // Assigns the raw flag byte directly, bypassing the setters, so the presence
                    // bits come from the device before any section is read.
                    p._state = data[cursor++];

                    // attributes section
                    buffer = new byte[4];
                    if (extendedNtgProtocolVersion)
                    {
                        // Three bytes go into a four-byte buffer whose top byte stays 0.
                        // BitConverter uses the machine's byte order, so on a little-endian
                        // machine 0x10 0x27 0x00 gives 10000.
                        Array.Copy(data, cursor, buffer, 0, 3);
                        p.HelpId = BitConverter.ToUInt32(buffer, 0);
                        cursor += 3;
                    }

                    // see if the data bytes were specified (value length isn't set in this state)
                    if ((p.ParamType == NTGConfigurationDataType.REGEXPRESSION) ||
                        (p.ParamType == NTGConfigurationDataType.PRINT_STR) ||
                        (p.ParamType == NTGConfigurationDataType.HEX_STRING))
                    {
                        // length == 1
                        valueDataLength = 1;
                    }

                    // see if it's a line list so we don't take all the data
                    else if (p.ParamType != NTGConfigurationDataType.LINE_LIST)
                    {
                        // Fixed-size types use the value width for their limits. Text types use
                        // one byte each, which ToXML prints as a number. LIST has DataBytes 0, so
                        // its limits are empty arrays. LINE_LIST keeps 0 here until its minimum
                        // section supplies a length.
                        valueDataLength = p.DataBytes;
                    }


                    // get name value
                    if (p.IsNameSet)
                    {
                        // The name is length-prefixed: one length byte, then that many UTF-8
                        // bytes.
                        buffer = new byte[data[cursor++]];
                        Array.Copy(data, cursor, buffer, 0, buffer.Length);
                        // Each assignment goes through the Name setter, which trims again and
                        // recomputes bit 6.
                        p.Name = Encoding.UTF8.GetString(buffer).Trim();
                        // NUL padding is stripped after whitespace, then EncodeName escapes
                        // characters not allowed in XML names, so ToXML can use the result as an
                        // element name.
                        p.Name = p.Name.Trim(new char[] { '\0' });
                        p.Name = XmlConvert.EncodeName(p.Name);
                        cursor += buffer.Length;
                    }

                    // get minimum value
                    if (p.IsMinValueSet)
                    {
                        if (p.ParamType == NTGConfigurationDataType.LINE_LIST)
                        {
                            // Only a LINE_LIST minimum carries its own length byte; that length
                            // stays in valueDataLength and is reused for the maximum section
                            // below.
                            valueDataLength = data[cursor++];
                        }

                        buffer = new byte[valueDataLength];
                        Array.Copy(data, cursor, buffer, 0, valueDataLength);
                        p.MinimumValue = buffer;
                        cursor += valueDataLength;
                    }

                    // get maximum value
                    if (p.IsMaxValueSet)
                    {
                        // Uses the same length as the minimum, so without a minimum section a
                        // LINE_LIST maximum is read as an empty array.
                        buffer = new byte[valueDataLength];
                        Array.Copy(data, cursor, buffer, 0, valueDataLength);
                        p.MaximumValue = buffer;
                        cursor += valueDataLength;
                    }

                    // get default value
                    if (p.IsDefaultValueSet)
                    {
                        if (p.ParamType == NTGConfigurationDataType.LINE_LIST)
                        {
                            buffer = new byte[1];
                            Array.Copy(data, cursor, buffer, 0, 1);
                            p.DefaultValue = buffer;
                            cursor += 1;
                        }
                        else if (p.ParamType != NTGConfigurationDataType.LIST)
                        {
                            // A fixed-size default uses the full value width, unlike the one-byte
                            // limits of text types.
                            buffer = new byte[p.DataBytes];
                            Array.Copy(data, cursor, buffer, 0, p.DataBytes);
                            p.DefaultValue = buffer;
                            cursor += p.DataBytes;
                        }
                        else
                        {
                            // For LIST, DataBytes is 0, so the default takes every remaining byte.
                            // For example, with 20 bytes left it takes all 20, and the value
                            // section below is read as an empty array.
                            var defaultLength = data.Length - p.DataBytes - cursor;
                            buffer = new byte[defaultLength];
                            Array.Copy(data, cursor, buffer, 0, defaultLength);
                            p.DefaultValue = buffer;
                            cursor += defaultLength;
                        }
                    }



                    // get data bytes (usually this will correspond to the valuedata)
                    if ((p.ParamType == NTGConfigurationDataType.LINE_LIST) ||
                        (p.ParamType == NTGConfigurationDataType.LIST))
                    {
                        // List types have no fixed width, so the value is everything after the
                        // last consumed section.
                        buffer = new byte[data.Length - cursor];
                        Array.Copy(data, cursor, buffer, 0, data.Length - cursor);

                    }
                    else
                    {
                        // Other types read exactly DataBytes; any bytes after that are ignored,
                        // and too few bytes raise an error that becomes the ArgumentException.
                        buffer = new byte[p.DataBytes];
                        Array.Copy(data, cursor, buffer, 0, p.DataBytes);
                    }

                    p.Value = buffer;
                }
                catch (Exception iex)
                {
                    throw new ArgumentException("the byte array passed is not a valid configuration parameter", iex);
                }

            }

            return p;
        }

        /// <summary>
        /// Builds one element and appends it either as the root of a new document, when element is
        /// null, or as a child of element in that element's own document; the document is returned
        /// in both cases. Attributes are written first in raw form, then the text. MapDataType runs
        /// only after that, because it reads DATATYPE, the text and the limits back from the
        /// element.
        /// </summary>
        internal XmlDocument ToXML(XmlElement element, System.Globalization.CultureInfo conversionCulture)
        {
            XmlDocument owner = null;

            if (element == null)
                owner = new XmlDocument();
            else
                owner = element.OwnerDocument;

            // The element name comes from the parsed name, which CreateFromByteArray already
            // passed through XmlConvert.EncodeName.
            var newElement = owner.CreateElement(Name.Trim(new char[] { '\0' }));

            var attrib = owner.CreateAttribute("ID");
            // EncodeName escapes a leading digit, so item 12 is written as _x0031_2; readers of ID
            // must decode it.
            attrib.Value = XmlConvert.EncodeName(ItemID.ToString());
            newElement.Attributes.Append(attrib);

            attrib = owner.CreateAttribute("TYPE");
            attrib.Value = "FIELD";
            newElement.Attributes.Append(attrib);

            attrib = owner.CreateAttribute("HELPID");
            attrib.Value = _helpId.ToString();
            newElement.Attributes.Append(attrib);

            // The attribute is added even when empty, so MapDataType can test for an empty value
            // and fill in a type default.
            attrib = owner.CreateAttribute(_minValueAttribute);
            if (IsMinValueSet)
            {
                // if the value is of type text, do not convert

                if ((ParamType == NTGConfigurationDataType.PRINT_STR) || (ParamType == NTGConfigurationDataType.HEX_STRING) || (ParamType == NTGConfigurationDataType.REGEXPRESSION))
                {
                    // For text types the single limit byte is written as its decimal number, for
                    // example {0x20} gives "32", instead of being converted as text.
                    attrib.Value = _minValue[0].ToString();
                }
                else
                {
                    attrib.Value = ConvertValueToString(_minValue, ParamType, conversionCulture, false);
                }
            }
            else
                attrib.Value = string.Empty;
            newElement.Attributes.Append(attrib);

            attrib = owner.CreateAttribute(_maxValueAttribute);
            if (IsMaxValueSet)
            {
                // if the value is of type text, do not convert.
                if ((ParamType == NTGConfigurationDataType.PRINT_STR) || (ParamType == NTGConfigurationDataType.HEX_STRING) || (ParamType == NTGConfigurationDataType.REGEXPRESSION))
                {
                    attrib.Value = _maxValue[0].ToString();
                }
                else
                {
                    // Passing true makes a DECIMAL maximum read its whole part as unsigned.
                    attrib.Value = ConvertValueToString(_maxValue, ParamType, conversionCulture, true);
                }
            }
            else
                attrib.Value = string.Empty;
            newElement.Attributes.Append(attrib);

            attrib = owner.CreateAttribute("DEFAULTVALUE");
            // The default is converted with the same rules as the value, including for text types.
            if (IsDefaultValueSet)
                attrib.Value = ConvertValueToString(_defaultValue, ParamType, conversionCulture, false);
            else
                attrib.Value = string.Empty;
            newElement.Attributes.Append(attrib);

            attrib = owner.CreateAttribute("DATATYPE");
            // The enum name, for example DAYS_SINCE, is the key MapDataType switches on.
            attrib.Value = ParamType.ToString();
            newElement.Attributes.Append(attrib);

            if (IsReadOnly)
            {
                attrib = owner.CreateAttribute("READONLY");
                attrib.Value = "true";
                newElement.Attributes.Append(attrib);
            }

            // SECURITY is copied from NTGConfigurator's static settings, so every parameter gets
            // the same value.
            if (NTGConfigurator.CompatibilityMode)
            {
                attrib = owner.CreateAttribute("SECURITY");
                attrib.Value = NTGConfigurator.TotalSecurity;
                newElement.Attributes.Append(attrib);
            }

            // copy the value of the default state if not set
            if (ParameterNotSetYet && IsDefaultValueSet)
                newElement.InnerText = ConvertValueToString(DefaultValue, ParamType, conversionCulture, false);
            else
                newElement.InnerText = ConvertValueToString(Value, ParamType, conversionCulture, false);

            // Runs last because it rewrites the text and limits just written, for example turning
            // a day count into a formatted date.
            MapDataType(newElement);
            if (element == null)
                owner.AppendChild(newElement);
            else
                element.AppendChild(newElement);

            return owner;
        }

        /// <summary>
        /// GID is printed as dash-separated hex bytes and Value through Functions; placeholders {0}
        /// and {1} are used in reverse order, so the name follows the gid in the output.
        /// </summary>
        public override string ToString()
        {
            return string.Format("gid:{1}, name: {0} itemid:{2} databytes:{3} type:{4} value:{5}", Name, BitConverter.ToString(GID), ItemID, DataBytes, ParamType.ToString(), Functions.GetHexStringFromByteArray(Value));
        }

        /// <summary>
        /// Clears the bit, then sets it again only when value is true. For example, with _state
        /// 0x14, SetStateBit(2, false) gives 0x10, and SetStateBit(3, true) then gives 0x18.
        /// </summary>
        private void SetStateBit(byte pos, bool value)
        {
            _state = (byte)(_state & ~(1 << pos));

            if (value)
                _state = (byte)(_state | (1 << pos));
        }

        /// <summary>
        /// Shifts the masked bit down to position 0, so the result is true only when that bit is 1;
        /// for example _state 0x40 with pos 6 gives true.
        /// </summary>
        private bool GetStateBit(byte pos)
        {
            byte bit;
            bool value = false;

            bit = (byte)((_state & (1 << pos)) >> pos);

            if (bit == 1)
                value = true;
            else
                value = false;

            return value;
        }

        /// <summary>
        /// Translates the device type in DATATYPE into the editor's type names and reshapes the
        /// element text and limits to match. Returns false when there is no DATATYPE or when a
        /// conversion inside a case fails. Failures are logged, never thrown, and the date cases
        /// then put the current local time in the text.
        /// </summary>
        private bool MapDataType(XmlElement element)
        {
            XmlAttribute attrib;
            DateTime tempDate;
            bool mapped = false;

            if (element.HasAttribute("DATATYPE"))
            {
                mapped = true;
                attrib = element.Attributes["DATATYPE"];
                ApplicationLogger.LogDebug(string.Format("mapping parameter to datatype: {0}", attrib.Value));

                string address = string.Empty;
                switch (attrib.Value)
                {
                    case "BYTE":
                        {
                            // Unsigned types become UINTEGER, and only empty limits are filled, so
                            // limits from the descriptor take precedence; BYTE gets 0 to 255.
                            element.Attributes["DATATYPE"].Value = "UINTEGER";

                            NTGConfigurator.CreateAttributeIfNotExists(element, _maxValueAttribute);
                            SetAttributeValueIfEmptyString(element.Attributes[_maxValueAttribute], byte.MaxValue.ToString());

                            NTGConfigurator.CreateAttributeIfNotExists(element, _minValueAttribute);
                            SetAttributeValueIfEmptyString(element.Attributes[_minValueAttribute], byte.MinValue.ToString());

                            break;
                        }

                    case "WORD":
                        {
                            element.Attributes["DATATYPE"].Value = "UINTEGER";

                            NTGConfigurator.CreateAttributeIfNotExists(element, _maxValueAttribute);
                            // WORD gets 0 to 65535 unless the descriptor supplied limits.
                            SetAttributeValueIfEmptyString(element.Attributes[_maxValueAttribute], ushort.MaxValue.ToString());

                            NTGConfigurator.CreateAttributeIfNotExists(element, _minValueAttribute);
                            SetAttributeValueIfEmptyString(element.Attributes[_minValueAttribute], ushort.MinValue.ToString());
                            break;
                        }

                    case "DWORD":
                        {
                            element.Attributes["DATATYPE"].Value = "UINTEGER";

                            NTGConfigurator.CreateAttributeIfNotExists(element, _maxValueAttribute);
                            // The upper default is 4294967295 and the lower default is 0.
                            SetAttributeValueIfEmptyString(element.Attributes[_maxValueAttribute], uint.MaxValue.ToString());

                            NTGConfigurator.CreateAttributeIfNotExists(element, _minValueAttribute);
                            SetAttributeValueIfEmptyString(element.Attributes[_minValueAttribute], byte.MinValue.ToString());
                            break;
                        }

                    case "UTCTIME":
                        try
                        {
                            element.Attributes["DATATYPE"].Value = "DATETIME";
                            // The text is parsed with the device culture and rewritten in its
                            // general date and time format "G". DATATYPE is changed first, so it
                            // reads DATETIME even when parsing fails.
                            tempDate = DateTime.Parse(element.InnerText, NTGConfigurator.DeviceCulture);
                            element.InnerText = tempDate.ToString("G", NTGConfigurator.DeviceCulture);

                        }
                        catch (Exception exn)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", exn);
                            element.InnerText = DateTime.Now.ToString("G", NTGConfigurator.DeviceCulture);
                            mapped = false;
                        }
                        break;

                    case "DAYS_SINCE":
                        try
                        {
                            tempDate = new DateTime(2001, 1, 1);
                            // The text is a whole number of days added to the fixed base date; for
                            // example "10" becomes the base date plus ten days, formatted with "G"
                            // in the device culture.
                            tempDate = tempDate.AddDays(int.Parse(element.InnerText));
                            element.InnerText = tempDate.ToString("G", NTGConfigurator.DeviceCulture);

                            NTGConfigurator.CreateAttributeIfNotExists(element, _minValueAttribute);
                            NTGConfigurator.CreateAttributeIfNotExists(element, _maxValueAttribute);

                            // An empty minimum becomes the base date itself, and a numeric one is
                            // converted like the value; an empty maximum stays empty.
                            if (string.IsNullOrEmpty(element.Attributes[_minValueAttribute].Value))
                            {
                                element.Attributes[_minValueAttribute].Value = new DateTime(2001, 1, 1).ToString("G", NTGConfigurator.DeviceCulture);
                            }
                            else
                            {
                                int minDays = Convert.ToInt32(element.Attributes[_minValueAttribute].Value);
                                element.Attributes[_minValueAttribute].Value = new DateTime(2001, 1, 1).AddDays(minDays).ToString("G", NTGConfigurator.DeviceCulture);
                            }
                            if (!string.IsNullOrEmpty(element.Attributes[_maxValueAttribute].Value))
                            {
                                int maxDays = Convert.ToInt32(element.Attributes[_maxValueAttribute].Value);
                                element.Attributes[_maxValueAttribute].Value = new DateTime(2001, 1, 1).AddDays(maxDays).ToString("G", NTGConfigurator.DeviceCulture);
                            }

                            // Set only after every conversion has succeeded, so after a failure
                            // DATATYPE still reads DAYS_SINCE.
                            element.Attributes["DATATYPE"].Value = "DATETIME";

                        }
                        catch (Exception exn)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", exn);
                            element.InnerText = DateTime.Now.ToString("G", NTGConfigurator.DeviceCulture);
                            mapped = false;
                        }
                        break;
                    case "SECONDS_SINCE":
                        try
                        {
                            tempDate = new DateTime(2001, 1, 1);
                            // Works like DAYS_SINCE but counts seconds from the base date, and the
                            // editor type is TIME; for example "3600" is one hour after the base
                            // date.
                            tempDate = tempDate.AddSeconds(int.Parse(element.InnerText));
                            element.InnerText = tempDate.ToString("G", NTGConfigurator.DeviceCulture);

                            NTGConfigurator.CreateAttributeIfNotExists(element, _minValueAttribute);
                            NTGConfigurator.CreateAttributeIfNotExists(element, _maxValueAttribute);

                            if (string.IsNullOrEmpty(element.Attributes[_minValueAttribute].Value))
                            {
                                element.Attributes[_minValueAttribute].Value = new DateTime(2001, 1, 1).ToString("G", NTGConfigurator.DeviceCulture);
                            }
                            else
                            {
                                int minSeconds = Convert.ToInt32(element.Attributes[_minValueAttribute].Value);
                                element.Attributes[_minValueAttribute].Value = new DateTime(2001, 1, 1).AddSeconds(minSeconds).ToString("G", NTGConfigurator.DeviceCulture);
                            }
                            if (!string.IsNullOrEmpty(element.Attributes[_maxValueAttribute].Value))
                            {
                                int maxSeconds = Convert.ToInt32(element.Attributes[_maxValueAttribute].Value);
                                element.Attributes[_maxValueAttribute].Value = new DateTime(2001, 1, 1).AddSeconds(maxSeconds).ToString("G", NTGConfigurator.DeviceCulture);
                            }

                            // As with DAYS_SINCE, a failure leaves DATATYPE as SECONDS_SINCE.
                            element.Attributes["DATATYPE"].Value = "TIME";

                        }
                        catch (Exception exn)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", exn);
                            element.InnerText = DateTime.Now.ToString("G", NTGConfigurator.DeviceCulture);
                            mapped = false;
                        }
                        break;
                    case "LIST":
                    case "VALUE_LIST":
                        try
                        {
                            element.Attributes["DATATYPE"].Value = "TEXT";
                            NTGConfigurator.CreateAttributeIfNotExists(element, "VALUESLIST");

                            // Needs a '#' that is neither the first nor the last character; the
                            // first '#' splits the text into the selected entry and the option
                            // list. For example "B#A#B#C" leaves the text "B" and sets VALUESLIST
                            // to "A#B#C".
                            if ((element.InnerText.IndexOf("#") != -1) && (element.InnerText.IndexOf("#") != 0) && (element.InnerText.IndexOf("#") != (element.InnerText.Length - 1)))
                            {
                                element.Attributes["VALUESLIST"].Value = element.InnerText.Substring(element.InnerText.IndexOf("#") + 1);
                                element.InnerText = element.InnerText.Substring(0, element.InnerText.IndexOf("#"));
                            }
                            else
                            {
                                // Otherwise an error is logged and the text is replaced by " # ",
                                // but the method still returns true.
                                ApplicationLogger.LogError(string.Format("could not map datatype for this parameter: {0}", element.InnerText));
                                element.InnerText = " # ";
                            }

                        }
                        catch (Exception exn)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", exn);
                            mapped = false;
                        }
                        break;
                    case "REGEXPRESSION":
                        try
                        {
                            element.Attributes["DATATYPE"].Value = "REGEXPRESSION";
                        }
                        catch (Exception exn)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", exn);
                            mapped = false;
                        }
                        break;
                    case "IPADDRESS":
                        try
                        {
                            address = string.Empty;
                            address += Convert.ToInt32(element.InnerText.Substring(0, 2), 16);
                            address += ".";
                            address += Convert.ToInt32(element.InnerText.Substring(2, 2), 16);
                            address += ".";
                            address += Convert.ToInt32(element.InnerText.Substring(4, 2), 16);
                            address += ".";
                            address += Convert.ToInt32(element.InnerText.Substring(6, 2), 16);
                            element.InnerText = address;
                        }
                        catch (Exception exn)
                        {
                            ApplicationLogger.LogError("could not map datatype for this parameter", exn);
                            mapped = false;
                        }
                        // Set outside the try, so DATATYPE is IPADDRESS even when the conversion
                        // fails.
                        element.Attributes["DATATYPE"].Value = "IPADDRESS";
                        break;
                    case "BOOLEAN":
                        element.Attributes["DATATYPE"].Value = "BOOLEAN";
                        break;
                    case "HEX_STRING":
                        element.Attributes["DATATYPE"].Value = "HEXTEXT";
                        break;
                    case "PRINT_STR":
                    case "NUMBER_STRING":
                        element.Attributes["DATATYPE"].Value = "TEXT";
                        break;
                    case "DECIMAL":
                        element.Attributes["DATATYPE"].Value = "DECIMAL";
                        break;
                    // Any other device type, including the LINE_LIST name, is shown as plain
                    // text.
                    default:
                        element.Attributes["DATATYPE"].Value = "TEXT";
                        break;
                }

            }

            return mapped;
        }

        /// <summary>
        /// Keeps a limit already written by ToXML and fills only one that is null or empty.
        /// </summary>
        private void SetAttributeValueIfEmptyString(XmlAttribute attrib, string value)
        {
            if (string.IsNullOrEmpty(attrib.Value))
                attrib.Value = value;
        }

        /// <summary>
        /// Turns raw wire bytes into the text used for values, limits and defaults. Multi-byte
        /// numbers are stored big-endian. Array.Reverse flips them before BitConverter reads them
        /// on a little-endian machine. For WORD and the four-byte types it reverses a copy, so the
        /// passed array stays as it is.
        /// </summary>
        internal static string ConvertValueToString(byte[] value, NTGConfigurationDataType inputDataType, System.Globalization.CultureInfo convertCulture, bool isMaxValue)
        {
            string conversion = string.Empty;
            uint temporary;
            byte[] buffer;

            switch (inputDataType)
            {
                case NTGConfigurationDataType.BYTE:
                    conversion = value[0].ToString();
                    break;

                case NTGConfigurationDataType.WORD:
                    // For example {0x01, 0x02} is reversed to {0x02, 0x01} and read as 258; only
                    // the first two bytes are used.
                    value = value.Reverse().ToArray();
                    temporary = BitConverter.ToUInt16(value, 0);
                    conversion = temporary.ToString();
                    break;

                case NTGConfigurationDataType.DWORD:
                case NTGConfigurationDataType.DAYS_SINCE:
                    // Four bytes, handled the same way, so {0, 0, 0, 10} gives "10"; a DAYS_SINCE
                    // count is later added to the base date by MapDataType.
                    value = value.Reverse().ToArray();
                    temporary = BitConverter.ToUInt32(value, 0);
                    conversion = temporary.ToString();
                    break;

                case NTGConfigurationDataType.BOOLEAN:
                    // Any non-zero first byte counts as true, and the text is "True" or "False".
                    if (value[0] == 0x00)
                        conversion = bool.FalseString;
                    else
                        conversion = bool.TrueString;
                    break;

                case NTGConfigurationDataType.REGEXPRESSION:
                case NTGConfigurationDataType.IPADDRESS:
                    // Both become hex text; MapDataType then reads IPADDRESS text as two hex
                    // digits per byte.
                    conversion = Functions.GetHexStringFromByteArray(value);
                    break;

                case NTGConfigurationDataType.LIST:
                    try
                    {
                        // The layout is a two-byte big-endian selected index, one skipped byte,
                        // then UTF-8 options separated by '#'. For example {0x00, 0x01, n, 'A',
                        // '#', 'B'} gives index 1 and options A and B. The result "B#A#B" is the
                        // selected option, a '#', then the whole list.
                        string optionValue = Encoding.UTF8.GetString(value, 3, value.Length - 3);
                        byte[] optionSelection = new byte[2];
                        Array.Copy(value, optionSelection, 2);
                        Array.Reverse(optionSelection);
                        short selection = BitConverter.ToInt16(optionSelection, 0);
                        string[] options = optionValue.Split(new char[] { '#' });

                        // An index past the end falls back to the first option with a warning; any
                        // exception, such as an array shorter than three bytes, is logged and
                        // leaves an empty string.
                        if (selection >= options.Length)
                        {
                            selection = 0;
                            ApplicationLogger.LogWarning("The selection option was greater than the amount of options provided.");
                        }
                        conversion = options[selection] + "#" + optionValue;
                    }
                    catch (Exception iex)
                    {
                        ApplicationLogger.LogError(string.Format("Could not parse parameter: {0}", BitConverter.ToString(value)), iex);
                    }
                    break;

                case NTGConfigurationDataType.LINE_LIST:
                    // Line lists pass through as decoded UTF-8 without removing NUL padding.
                    conversion = Encoding.UTF8.GetString(value);
                    break;

                case NTGConfigurationDataType.PRINT_STR:
                case NTGConfigurationDataType.NUMBER_STRING:
                case NTGConfigurationDataType.UTCTIME:
                    conversion = Encoding.UTF8.GetString(value);
                    // NUL characters are removed wherever they appear, not just at the end.
                    conversion = conversion.Replace("\0", "");
                    break;

                case NTGConfigurationDataType.HEX_STRING:
                    foreach (byte bitem in value)
                    {
                        // Each byte maps to the char with the same code, so values 0 to 255 pass
                        // through one for one with no UTF-8 decoding.
                        conversion += ((char)bitem).ToString();
                    };
                    conversion = conversion.Replace("\0", "");
                    break;

                case NTGConfigurationDataType.DECIMAL:
                    // The six-byte layout is four big-endian bytes for the whole part, then two
                    // big-endian bytes for the fraction, joined by the culture's currency decimal
                    // separator. For example {0, 0, 0, 12, 0, 5} with a '.' separator gives
                    // "12.5". The fraction is printed without leading zeros.
                    buffer = new byte[4];
                    Array.Copy(value, buffer, 4);
                    Array.Reverse(buffer);

                    // add minimum value to max under this case.
                    if (isMaxValue)
                    {
                        // A maximum reads the whole part unsigned, so {0xFF, 0xFF, 0xFF, 0xFF, 0,
                        // 0} gives "4294967295.0", while a value, minimum or default gives "-1.0".
                        conversion += BitConverter.ToUInt32(buffer, 0).ToString();
                    }
                    else
                    {
                        conversion += BitConverter.ToInt32(buffer, 0).ToString();
                    }

                    conversion += convertCulture.NumberFormat.CurrencyDecimalSeparator;
                    buffer = new byte[2];
                    Array.Copy(value, 4, buffer, 0, 2);
                    Array.Reverse(buffer);
                    conversion += BitConverter.ToUInt16(buffer, 0).ToString();
                    break;
                default:
                    conversion = Functions.GetStringFromByteArray(value);
                    break;
            }

            return conversion;
        }
    }
}
