/*
 * Extends a configuration parameter with an optional name, minimum, maximum and default value, and
 * with a state byte whose bits flag which of these are present and carry read-only and must-be-set
 * markers. CreateFromByteArray parses a device record: it copies the header, uses the state bits
 * to decide which optional blocks follow, and fills the properties, whose setters keep the
 * matching bits in step. ToXML does the reverse for display and turns each present block into text
 * through ConvertValueToString, the inverse of the base class's text-to-bytes conversion. Apart
 * from the raw copy of the state byte during parsing, every bit access goes through SetStateBit
 * and GetStateBit.
 */
using System;
using LORRIVEX.Utils;
using System.Xml;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    /// <summary>
    /// Class that defines an metrology parameter along with additional information
    /// about its type, value and limits if existing. 
    /// </summary>
    public class EmbeddedConfigParameterMetadata : EmbeddedConfigParameter
    {
        /// <summary>
        /// Bit map used by the properties: bit 0 must be set, bit 1 not set yet, bit 2 minimum
        /// present, bit 3 maximum present, bit 4 default present, bit 5 read only, bit 6 name
        /// present; bit 7 is not read here.
        /// </summary>
        private byte _state = 0x00;        

        /// <summary>
        /// get or sets the parameter name
        /// </summary>
        internal string Name       
        {
            get { return _name; }
            set
            {
                // The name is trimmed and cut to 12 characters, the width of the name block in the
                // byte layout. Bit 6 then follows whether anything is left, so whitespace alone
                // clears the flag, and a null value throws on Trim.
                _name = value.Trim();
                if (_name.Length > 12)
                {
                    _name = _name.Substring(0, 12);
                }
                SetStateBit(6, _name != String.Empty);
            }
        }

        private string _name = String.Empty;

        /// <summary>
        /// gets if name is set.
        /// </summary>
        internal bool IsNameSet
        {
            get { return GetStateBit(6); }
        }

        /// <summary>
        /// gets or sets if minimum value is set.
        /// </summary>
        internal bool IsMinValueSet
        {
            get { return GetStateBit(2); }
        }

        /// <summary>
        /// gets or sets if maximum value is set.
        /// </summary>
        internal bool IsMaxValueSet
        {
            get { return GetStateBit(3); }
        }

        /// <summary>
        /// gets or sets if default value is set.
        /// </summary>
        internal bool IsDefaultValueSet
        {
            get { return GetStateBit(4); }
        }      

        /// <summary>
        /// gets the minimum allowed value of the parameter
        /// </summary>
        internal byte[] MinimumValue
        {
            get { return _minValue; }
            set
            {
                // Assigning null clears bit 2 and any array sets it, so IsMinValueSet always
                // matches whether a minimum is stored.
                _minValue = value;
                SetStateBit(2, _minValue != null);
            }
        }

        private byte[] _minValue = null;

        /// <summary>
        /// gets the maximum allowed value of the parameter
        /// </summary>
        internal byte[] MaximumValue
        {
            get { return _maxValue; }
            set
            {
                // Keeps bit 3 in step with whether a maximum is stored.
                _maxValue = value;
                SetStateBit(3, _maxValue != null);
            }
        }

        private byte[] _maxValue = null;

        /// <summary>
        /// gets the default value of the parameter
        /// </summary>
        internal byte[] DefaultValue
        {
            get { return _defaultValue; }
            set
            {
                // Keeps bit 4 in step with whether a default is stored.
                _defaultValue = value;
                SetStateBit(4, _defaultValue != null);
            }
        }

        private byte[] _defaultValue = null;

        /// <summary>
        /// gets or sets if parameter is read only
        /// </summary>
        internal bool IsReadOnly
        {
            // Bits 5, 1 and 0 have no setters; they come only from the state byte copied in
            // CreateFromByteArray and stay false on an instance built with the constructor.
            get { return GetStateBit(5); }
        }

        /// <summary>
        /// gets or sets if parameter value is not set
        /// </summary>
        internal bool ParameterNotSetYet
        {
            get { return GetStateBit(1);  }
        }

        /// <summary>
        /// gets or sets if parameter must be set
        /// </summary>
        internal bool ParameterMustBeSet
        {
            get { return GetStateBit(0); }
        }

        /// <summary>
        /// Initializes an instance of the EmbeddedConfigParameterMetadata object.
        /// </summary>
        internal EmbeddedConfigParameterMetadata() : base()
        {
        }

        #region Utility methods

        internal static String ConvertValueToString(byte[] value,ParameterType inputDataType)
        {
            // Reads numeric types big-endian, the reverse of ConvertValueToByteArray: WORD {0x01,
            // 0x02} gives 2 + 1 * 256 = 258. An array shorter than the type needs throws
            // IndexOutOfRangeException.
            String outValue = String.Empty;
            uint dwValue;
            switch (inputDataType)
            {
                case ParameterType.BYTE:    
                    outValue = value[0].ToString();
                    break;
                case ParameterType.WORD:
                    dwValue = (uint)(value[1] + (value[0] * 0x100));
                    outValue = dwValue.ToString();
                    break;
                case ParameterType.DWORD:
                case ParameterType.DAYS_SINCE:
                case ParameterType.SECONDS_SINCE:
                    // The u suffixes make each product unsigned, so DWORD {0x00, 0x01, 0x00, 0x00}
                    // gives 65536, and a top byte of 0x80 or more gives a value above int.MaxValue
                    // instead of a negative int.
                    dwValue = value[3] + (value[2] * 0x100u) + (value[1] * 0x10000u) + (value[0] * 0x1000000u);
                    outValue = dwValue.ToString();
                    break;
                case ParameterType.BOOLEAN:
                    // Any nonzero byte reads as true, not only 0x01.
                    if(value[0]==0)
                    {
                        outValue = Boolean.FalseString;
                    }
                    else
                    {
                        outValue = Boolean.TrueString;
                    }
                    break;
                case ParameterType.HEX_STRING:
                case ParameterType.IPADDRESS:
                    outValue = Functions.GetHexStringFromByteArray(value);
                    break;
                case ParameterType.PRINTALBE_STRING:
                case ParameterType.UTCTIME:                                   
                case ParameterType.VALUE_LIST:
                    outValue = Functions.GetStringFromByteArray(value);
                    // Zero bytes are removed so that padding in fixed-width fields does not appear
                    // in the text.
                    outValue = outValue.Replace("\0", "");
                    break;
                case ParameterType.NUMBER_STRING:
                    // Each byte is taken as a character code, mirroring how NUMBER_STRING digits
                    // are encoded.
                    foreach (byte b in value)
                    {
                        outValue += ((char)b).ToString(); 
                    }
                    outValue = outValue.Replace("\0", "");
                    break;
                default:
                    outValue = Functions.GetStringFromByteArray(value);
                    break;
            }
            return outValue;
        }
        #endregion Utility methods

        /// <summary>
        /// Converts a byte array to a embedded configuration parameter instance
        /// </summary>
        /// <param name="data">each parameter in a data is defined in the following way
        /// GID-Byte0 
        /// SubGID-Byte1
        /// ItemID-Byte2
        /// Datatype-Byte3
        /// DataBytes-Byte4
        /// State-Byte5
        /// Name-Byte6 to max 17
        /// MinValue-x number of bytes each of which is equal to the number or type of data bytes.
        /// MaxValue-x number of bytes.
        /// Default-x number of bytes.
        /// DataValue-x number of bytes equal to the number of data bytes.
        /// </param>
        /// <returns></returns>
        internal static EmbeddedConfigParameterMetadata CreateFromByteArray(byte[] data)
        {
            EmbeddedConfigParameterMetadata param = null;
            // A record shorter than 7 bytes returns null rather than throwing. A longer one is
            // parsed in a fixed order (header, name, minimum, maximum, default, value), and
            // pointer moves past each block that the state bits say is present.
            if (data.Length >= 7)
            {
                try
                {
                    param = new EmbeddedConfigParameterMetadata();
                
                    param.GID = data[0];
                    param.SubGID = data[1];
                    param.ItemID = data[2];
                    param.ParamType = (ParameterType)data[3];
                    param.DataBytes = data[4];
                    // The raw state byte is copied before the Is...Set checks below read it; the
                    // setters called later recompute bits 6, 2, 3 and 4 from what they store.
                    param._state = data[5];       

                    byte[] valueBuff;
                    int pointer = 6, numDataBytes=0;
                    // For the three string types the minimum and maximum blocks are one byte each;
                    // every other type uses DataBytes bytes per limit, so a DWORD limit takes 4
                    // bytes.
                    if (param.ParamType == ParameterType.PRINTALBE_STRING || param.ParamType == ParameterType.HEX_STRING || param.ParamType == ParameterType.NUMBER_STRING)
                    {
                        numDataBytes = 1;
                    }
                    else
                    {
                        numDataBytes = param.DataBytes;
                    }
                    
                    if (param.IsNameSet)
                    {
                        // The name block is always 12 bytes when bit 6 is set, and trailing spaces
                        // are trimmed off.
                        valueBuff = new byte[12];
                        Array.Copy(data, pointer, valueBuff, 0, 12);
                        param.Name = Functions.GetStringFromByteArray(valueBuff).Trim();
                        pointer += 12;
                    }

                    if (param.IsMinValueSet)
                    {
                        valueBuff = new byte[numDataBytes];
                        Array.Copy(data, pointer, valueBuff, 0, numDataBytes);
                        param.MinimumValue = valueBuff;
                        pointer += numDataBytes;
                    }
                    if (param.IsMaxValueSet)
                    {
                        valueBuff = new byte[numDataBytes];
                        Array.Copy(data, pointer, valueBuff, 0, numDataBytes);
                        param.MaximumValue = valueBuff;
                        pointer += numDataBytes;
                    }

                    if (param.IsDefaultValueSet)
                    {
                        // Any type except VALUE_LIST has a default of exactly DataBytes bytes.
                        if (param.ParamType != ParameterType.VALUE_LIST)
                        {
                            valueBuff = new byte[param.DataBytes];
                            Array.Copy(data, pointer, valueBuff, 0, param.DataBytes);
                            param.DefaultValue = valueBuff;
                            pointer += param.DataBytes;
                        }
                        else
                        {
                            // A VALUE_LIST default takes everything between pointer and the last
                            // DataBytes bytes: a 40-byte record with DataBytes 10 and pointer 18
                            // gives a 12-byte default at 18..29 and the value at 30..39.
                            int defaultValueBytes = data.Length - param.DataBytes - pointer;
                            valueBuff = new byte[defaultValueBytes];
                            Array.Copy(data, pointer, valueBuff, 0, defaultValueBytes);
                            param.DefaultValue = valueBuff;
                            pointer += defaultValueBytes;
                        }
                    }

                    // The value block is read last and is always DataBytes bytes long.
                    valueBuff = new byte[param.DataBytes];
                    Array.Copy(data, pointer, valueBuff, 0, param.DataBytes);
                    param.Value = valueBuff;            
                }
                catch (Exception e)
                {
                    // Any copy or conversion failure is rethrown as ArgumentException with the
                    // original as inner exception, so a truncated record never returns a partly
                    // filled object.
                    throw new ArgumentException("the byte array passed is not a valid configuration parameter", e);
                }                
            }
            return param;
        }

        /// <summary>
        /// Converts the metrology configuration parameter to XML formatted string
        /// </summary>
        /// <returns></returns>
        internal String ToXML()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement element;
            // Elements are written in a fixed order under a parameter root; readers of this XML
            // have to match these tag names as spelled, including tpyedef, and flags appear as
            // True or False.
            XmlNode rootNode = doc.AppendChild(doc.CreateElement("parameter"));

            element = doc.CreateElement("gid");
            element.InnerText = GID.ToString();
            rootNode.AppendChild(element);

            element = doc.CreateElement("subgid");
            element.InnerText = SubGID.ToString();
            rootNode.AppendChild(element);

            element = doc.CreateElement("itemid");
            element.InnerText = ItemID.ToString();
            rootNode.AppendChild(element);

            element = doc.CreateElement("tpyedef");
            element.InnerText = ((byte)ParamType).ToString();
            rootNode.AppendChild(element);

            element = doc.CreateElement("databytes");
            element.InnerText = DataBytes.ToString();
            rootNode.AppendChild(element);

            element = doc.CreateElement("isreadonly");
            element.InnerText = (IsReadOnly).ToString();
            rootNode.AppendChild(element);

            element = doc.CreateElement("paramnotsetyet");
            element.InnerText = ParameterNotSetYet.ToString();
            rootNode.AppendChild(element);

            element = doc.CreateElement("parammustbeset");
            element.InnerText = ParameterMustBeSet.ToString();
            rootNode.AppendChild(element);

            // Optional elements are written only when their state bit is set, so missing limits
            // leave no empty tags.
            if (IsNameSet)
            {
                element = doc.CreateElement("name");
                element.InnerText = Name;
                rootNode.AppendChild(element);
            }

            if (IsMinValueSet)
            {
                element = doc.CreateElement("minvalue");
                element.InnerText = ConvertValueToString(MinimumValue, ParamType);
                rootNode.AppendChild(element);
            }

            if (IsMaxValueSet)
            {
                element = doc.CreateElement("maxvalue");
                element.InnerText = ConvertValueToString(MaximumValue, ParamType);
                rootNode.AppendChild(element);
            }

            if (IsDefaultValueSet)
            {
                element = doc.CreateElement("defaultvalue");
                element.InnerText = ConvertValueToString(DefaultValue, ParamType);
                rootNode.AppendChild(element);
            }

            // The current value is always written, converted by the same rules as the limits.
            element = doc.CreateElement("value");
            element.InnerText = ConvertValueToString(Value, ParamType);
            rootNode.AppendChild(element);

            return XmlFunctions.XmlDocumentToString(doc, true,true);
        }

        public override string ToString()
        {
            return String.Format("name: {0}, gid:{1} subgid:{2} itemid:{3} databytes:{4} type:{5} value:{6}",
                Name, GID, SubGID, ItemID, DataBytes, ParamType.ToString(), Functions.GetHexStringFromByteArray(Value));
        }

        #region State Bits

        private void SetStateBit(byte pos, bool value)
        {
            // The bit is cleared first and set again only when value is true, so one call handles
            // both directions: pos 3 clears with mask ~0x08 and sets with 0x08.
            _state = (byte)(_state & ~(1 << pos));
            if (value)
            {
                _state = (byte)(_state | (1 << pos));
            }
        }

        private bool GetStateBit(byte pos)
        {
            // Masking and shifting the bit down to position 0 gives 1 or 0, so state 0x48 with pos
            // 6 gives 1 and with pos 2 gives 0.
            byte stateBit = (byte)((_state & (1 << pos)) >> pos);
            if (stateBit == 0x01)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion State Bits
    }
}
