/*
 * Holds one device configuration setting as plain properties and converts raw values from exported
 * configuration files into typed .NET values. Both ConvertValueToMatchingDataType overloads switch
 * on G7ParameterType, parse the value's string form and box the result, and parse errors pass to
 * the caller. The XmlElement form of CreateFromXml reads an element's ID attribute and its
 * ancestors' group IDs into a G7ConfigParameterMetadata. Any failure there becomes a logged error
 * and a null result. GetGroupHierarchy climbs from the element through its parents and pushes each
 * parent's ID onto the front of a list, so the outermost group comes first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using LORRIVEX.Logging;
using System.Text.RegularExpressions;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    public class G7ConfigParameter
    {
        /// <summary>
        /// Byte-backed codes; UNKNOWN is 0, so a new G7ConfigParameter reports UNKNOWN until
        /// ParamType is set.
        /// </summary>
        public enum G7ParameterType : byte
        {
            UNKNOWN = 0,
            BYTE = 0x01,
            WORD = 0x02,
            DWORD = 0x03,
            BOOLEAN = 0x04,
            HEX_STRING = 0x05,
            PRINTABLE_STRING = 0x06,
            NUMBER_STRING = 0x07,
            UTCTIME = 0x08,
            DAYS_SINCE = 0x09,
            SECONDS_SINCE = 0x0A,
            VALUE_LIST = 0x0B,
            IPADDRESS = 0x0C,
            DECIMAL = 0x0D,
            PASSWORD = 0x0E,
            HEX_STR_PASSWORD = 0x0F,
        }

        /// <summary>
        /// Group path; the lists built by GetGroupHierarchy put the outermost group first, e.g. [1,
        /// 3] for a setting in group 3 inside group 1.
        /// </summary>
        private List<int> _gid;
        private byte _itemId;
        private UInt32 _helpId;
        private string _name;

        private G7ConfigParameter.G7ParameterType _paramType;
        
        /// <summary>
        /// These defaults cover the full ushort range, 0 to 65535, until MinValue or MaxValue is
        /// set.
        /// </summary>
        private ushort _minValue = 0;
        private ushort _maxValue = UInt16.MaxValue;
        private bool _readOnly;

        /// <summary>
        /// Both stay null until assigned. ConvertValueToMatchingDataType yields boxed values whose
        /// runtime type depends on the parameter type: byte for BYTE, UInt32 for WORD and DWORD,
        /// and decimal for DECIMAL.
        /// </summary>
        private object _defaultValue = null;
        private object _parameterValue = null;

        private List<String> _valueList;

        /// <summary>
        /// Regex expression to match hex values
        /// </summary>
        private static Regex _hexStringRegex = new Regex("^[0-9a-fA-F]*$");

        /// <summary>
        /// Regex expression to match number strings
        /// </summary>
        private static Regex _numberStringRegex = new Regex("^\\d*$");

        public List<int> GID
        {
            get { return _gid; }
            set { this._gid = value; }
        }

        public byte ItemID
        {
            get { return _itemId; }
            set { _itemId = value; }
        }

        public UInt32 HelpID
        {
            get { return _helpId; }
            set { _helpId = value; }
        }
        
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public G7ConfigParameter.G7ParameterType ParamType
        {
            get { return _paramType;}
            set { _paramType = value; }
        }

        public bool ReadOnly
        {
            get { return _readOnly; }
            set { _readOnly = value; }
        }

        /// <summary>
        /// Minimum value for a select parameter based upon type.
        /// </summary>
        public ushort MinValue
        {
            set { _minValue = value; }
            get { return _minValue; }

        }

        /// <summary>
        /// Maximum value for a select parameter based upon type.
        /// </summary>
        public ushort MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }

        public object DefaultValue
        {
            get { return _defaultValue; }
            set { _defaultValue = value; }
        }

        /// <summary>
        /// Returns the current parameter value.
        /// </summary>
        public object ParameterValue
        {
            set { _parameterValue = value; }
            get { return _parameterValue; }
        }

        /// <summary>
        /// Only applicable to parameters of paramType VALUE_LIST
        /// </summary>
        public List<String> ValueList
        {
            get { return _valueList; }
            set { _valueList = value; }
        }

        public G7ConfigParameter()
        {

        }

        /// <summary>
        /// Provides a convenient method of converting the value type obtained from LoadXmlWFile to
        /// an apropriate .Net data structure.
        /// </summary>
        public static object ConvertValueToMatchingDataType(dynamic value, G7ParameterType inputDataType, List<String> valueList)
        {
            // Starts as a boxed int 0, and no case covers UNKNOWN, so for that type this overload
            // returns int 0 instead of the value.
            object returnValue = 0;

            switch (inputDataType)
            {
                case G7ParameterType.BYTE:
                    // Parses the value's text. Input such as "256" throws OverflowException and
                    // "abc" throws FormatException, and this method does not catch either.
                    returnValue = (byte)byte.Parse(value.ToString());
                    break;
                case G7ParameterType.WORD:
                    // WORD results are boxed as UInt32, the same as DWORD, so callers must unbox
                    // them as UInt32 and not as ushort.
                    returnValue = (UInt32)UInt32.Parse(value.ToString());
                    break;
                case G7ParameterType.DWORD:
                case G7ParameterType.DAYS_SINCE:
                case G7ParameterType.SECONDS_SINCE:
                    returnValue = (UInt32)UInt32.Parse(value.ToString());
                    break;
                case G7ParameterType.BOOLEAN:
                    // For a string value the comparison is exact, so only "False" and "false" give
                    // false; "FALSE" or "0" give true.
                    if (value == "False" || (value == "false"))
                    {
                        returnValue = false;
                    }
                    else
                    {
                        returnValue = true;
                    }
                    break;
                case G7ParameterType.HEX_STRING:
                case G7ParameterType.IPADDRESS:
      
                    returnValue = Convert.ToString(value);
                    break;
                case G7ParameterType.VALUE_LIST:
                    // Boxed as Int32, unlike the UInt32 used for WORD and DWORD.
                    returnValue = Convert.ToInt32(value.ToString());
                    break;
                case G7ParameterType.PRINTABLE_STRING:
                case G7ParameterType.UTCTIME:
                    returnValue = Convert.ToString(value);
                    break;
                case G7ParameterType.NUMBER_STRING:
                case G7ParameterType.PASSWORD:
                case G7ParameterType.HEX_STR_PASSWORD:
                    returnValue = Convert.ToString(value); 
                    break;
                case G7ParameterType.DECIMAL:
                    // The file writes decimals with a dot, whatever the machine's culture.
                    returnValue = (decimal)decimal.Parse(value.ToString(), CultureInfo.InvariantCulture);
                    break;
                default:
                    break;
            }// end switch

            return returnValue;

        }// end function ConvertValueToMatchingDataType

        /// <summary>
        /// Provides a convenient method of converting the value type obtained from LoadXmlWFile to
        /// an apropriate .Net data structure.
        /// </summary>
        public static object ConvertValueToMatchingDataType(dynamic value, G7ParameterType inputDataType)
        {
            // Gives the same conversions as the overload above, except that every type without a
            // case, such as UNKNOWN, falls to the default and also becomes a string, so the initial
            // 0 is always overwritten. A value not set yet stays null.
            object returnValue = 0;
            if (value == null) return null;

            switch (inputDataType)
            {
                case G7ParameterType.BYTE:
                    returnValue = (byte)byte.Parse(value.ToString());
                    break;
                case G7ParameterType.WORD:
                    returnValue = (UInt32)UInt32.Parse(value.ToString());
                    break;
                case G7ParameterType.DWORD:
                case G7ParameterType.DAYS_SINCE:
                case G7ParameterType.SECONDS_SINCE:
                    returnValue = (UInt32)UInt32.Parse(value.ToString());
                    break;
                case G7ParameterType.BOOLEAN:
                    if (value == "False" || (value == "false"))
                    {
                        returnValue = false;
                    }
                    else
                    {
                        returnValue = true;
                    }
                    break;
                case G7ParameterType.HEX_STRING:
                case G7ParameterType.IPADDRESS:
                case G7ParameterType.PASSWORD:

                    returnValue = Convert.ToString(value);
                    break;
                case G7ParameterType.VALUE_LIST:
                    // The form "entry#list", as UnmapDataType writes it, gives the entry's index in
                    // the list; other text is parsed as the index, as in the other overload.
                    string[] entries = value.ToString().Split('#');
                    returnValue = entries.Length > 1 ? Array.IndexOf(entries, entries[0], 1) - 1 : Int32.Parse(entries[0]);
                    break;
                case G7ParameterType.PRINTABLE_STRING:
                case G7ParameterType.UTCTIME:
                    returnValue = Convert.ToString(value);
                    break;
                case G7ParameterType.NUMBER_STRING:
                    returnValue = Convert.ToString(value);
                    break;
                case G7ParameterType.HEX_STR_PASSWORD:
                    returnValue = Convert.ToString(value);
                    break;
                case G7ParameterType.DECIMAL:
                    returnValue = (decimal)decimal.Parse(value.ToString(), CultureInfo.InvariantCulture);
                    break;
                default:
                    returnValue = Convert.ToString(value);
                    break;
            }// end switch

            return returnValue;

        }// end function ConvertValueToMatchingDataType
        
        
        internal static G7ConfigParameter CreateFromXml(string xmlString)
        {
            XmlDocument cfgXml = new XmlDocument();

            cfgXml.LoadXml(xmlString);
            cfgXml.SelectSingleNode("/gid");

            return null;
        }

        /// <summary>
        /// Provides a method of parsing the elements of an Xml G7ConfigParameter structure
        /// into the .Net-type G7ConfigParameterMetadata structure.  
        /// </summary>
        /// <returns></returns>
        internal static G7ConfigParameterMetadata CreateFromXml(XmlElement xmlElement)
        {
            // Only ItemID and GID are filled here.
            G7ConfigParameterMetadata newP = new G7ConfigParameterMetadata();

            try
            {
                // Convert.ToByte accepts only 0 to 255, so an ID such as "300" or "abc" throws,
                // and the catch below handles it.
                string itemID = xmlElement.GetAttribute("ID");
                // Technical note: The reason that I use XmlConvert function here instead of just straight converting, ex: Convert.ToByte(m_xmlNode.Name) 
                // is because some of the G7 exported config files are returning erroneously named elements. e.g. '_50v' instead of '50v'
                // Looks like the root cause is the bizarre way in which G7 exports metadata, so this function is necessary because of it.
                newP.ItemID = Convert.ToByte(XmlConvert.DecodeName(itemID));

                // Runs only after ItemID succeeds. GetGroupHierarchy catches its own errors, so a
                // bad ancestor ID shortens GID instead of failing the whole element.
                newP.GID = GetGroupHierarchy(xmlElement);
            }
            catch (Exception e)
            {
                // Failures from either step are logged and turned into a null return, so callers
                // must check for null instead of catching.
                ApplicationLogger.LogError("Error creating NTGConfigParameter from xml structure. Is the xml document corrupt?", e);
                newP = null;
            }

            return newP;
        }

        /// <summary>
        /// Builds the group hierarchy of a parameter element.
        /// </summary>
        /// <param name="childNode">An XmlElement element from a G7ConfigFile class.</param>
        /// <returns>A list containing navigation order of a device's config parameters.</returns>
        private static List<int> GetGroupHierarchy(XmlElement childNode)
        {
            // A fresh list is built on every call and filled in place by the recursive overload,
            // so each metadata object gets its own GID list.
            List<int> GIDs = new List<int>();

            GetGroupHierarchy(childNode, GIDs);
            return GIDs;
        }

        /// <summary>
        /// Recursive method which builds the group hierarchy by inserting the ID of the
        /// parent group at the front of the list and then calling itself on the parent node.
        /// </summary>
        /// <param name="childNode">A child node.</param>
        /// <param name="groupHierarchy">The list of group IDs collected so far.</param>
        private static void GetGroupHierarchy(XmlElement childNode, IList<int> groupHierarchy)
        {
            // The group hierarchy is computed using a recursive method call
            if ((childNode.ParentNode != null) && childNode.ParentNode.NodeType == XmlNodeType.Element)
            {
                // The climb ends in one of two places. It stops when the parent is the XmlDocument
                // itself, whose NodeType is Document. Through the empty catch, it also stops at
                // the first ancestor whose ID is missing or not an integer, and IDs inserted
                // before that point stay in the list.
                try
                {
                    // Inserting at index 0 while climbing puts the outermost group first. For
                    // <cfg><g ID="1"><g ID="3"><p ID="5"/></g></g></cfg>, starting at p gives [3]
                    // and then [1, 3]. cfg has no ID, so the lookup there throws and ends the
                    // climb.
                    groupHierarchy.Insert(0, Convert.ToInt32(XmlConvert.DecodeName(childNode.ParentNode.Attributes["ID"].Value)));
                    // The cast holds because the parent was just checked to be an element node.
                    GetGroupHierarchy((XmlElement)childNode.ParentNode, groupHierarchy);
                }
                catch { }
            }
        }


    }// end class G7ConfigParameter

}
