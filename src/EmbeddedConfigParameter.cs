/*
 * Holds one embedded configuration parameter: a three-byte address (GID, SubGID, ItemID), a type
 * code, a declared data length and the raw value bytes. ConvertValueToByteArray turns text into
 * value bytes according to the parameter's type. For string-like types it also rewrites DataBytes
 * on the parameter passed in, so it has to run before ToByteArray reads DataBytes to size its
 * output. ToByteArray puts a four-byte header in front of the value, and ToString shows the same
 * fields with the value in hex.
 */
using System;
using LORRIVEX.Utils;
using System.Xml;
using LORRIVEX.Logging;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    /// <summary>
    /// Properties of an embedded metrology configuration parameter (PDD).
    /// </summary>
    public class EmbeddedConfigParameter
    {        
        /// <summary>
        /// Enumerates the data types of parameters in metrology configuration
        /// </summary>
        public enum ParameterType : byte
        {
            /// <summary>
            /// These numeric codes are written as the type byte of serialized records and read back
            /// by casting that byte, so existing members must keep their values.
            /// </summary>
            BYTE = 1,
            WORD = 2,
            DWORD = 3,
            BOOLEAN = 4,
            HEX_STRING = 5,
            PRINTALBE_STRING = 6,
            NUMBER_STRING = 7,
            UTCTIME = 8,
            DAYS_SINCE = 9,
            SECONDS_SINCE = 10,
            VALUE_LIST= 11,
            IPADDRESS = 12
        }

        /// <summary>
        /// The properties below pass these fields through without checks, so DataBytes and the
        /// length of Value are kept in step only by callers and by ConvertValueToByteArray.
        /// </summary>
        private byte _gid;       
        private byte _subGid;
        private byte _itemId;
        private ParameterType _paramType;
        private byte _dataBytes;
        private byte[] _value;

        internal byte GID
        {
            get { return _gid; }
            set { _gid = value; }
        }

        internal byte SubGID
        {
            get { return _subGid; }
            set { _subGid = value; }
        }

        internal byte ItemID
        {
            get { return _itemId; }
            set { _itemId = value; }
        }

        internal ParameterType ParamType
        {
            get { return _paramType; }
            set { _paramType = value; }
        }

        internal byte DataBytes
        {
            get { return _dataBytes; }
            set { _dataBytes = value; }
        }

        internal byte[] Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Initializes an instance of the EmbeddedConfigParameter object.
        /// </summary>
        protected internal EmbeddedConfigParameter()
        {
            
        }

        /// <summary>
        /// converts a string value to byte array representation of an embedded config parameter
        /// </summary>
        /// <param name="value">value to convert</param>
        /// <param name="parameter">parameter instance that will have its value set</param>
        /// <returns></returns>
        internal static byte[] ConvertValueToByteArray(String value, EmbeddedConfigParameter parameter)
        {
            // The result stays null when a BYTE, WORD or DWORD parse fails, so callers have to
            // treat null as rejected input rather than as an empty value.
            byte[] data = null;
            byte dataValue = 0;
            uint wDataValue = 0;
            bool bDataValue = false;
            switch(parameter.ParamType)
            {
                case ParameterType.BYTE:
                    if (byte.TryParse(value, out dataValue))
                    {
                        data = new byte[1] { dataValue };
                    }
                    break;
                // WORD is stored big-endian in two bytes, filled from the end backwards: "258"
                // puts 258 % 256 = 2 into data[1], then (258 - 2) / 256 = 1 into data[0], giving
                // {0x01, 0x02}.
                case ParameterType.WORD:
                    if(UInt32.TryParse(value, out wDataValue))
                    {
                        data = new byte[2];
                        for (int i = 0; i < 2; i++)
                        {
                            dataValue = (byte)(wDataValue % 0x100);
                            data[data.Length - 1 - i] = dataValue;
                            wDataValue = (wDataValue - dataValue) / 0x100;
                        }
                    }
                    break;
                // Uses the same big-endian split over four bytes, so "65536" becomes {0x00, 0x01,
                // 0x00, 0x00}; the two time-count types share this layout, and none of the numeric
                // branches touch parameter.DataBytes.
                case ParameterType.DWORD:
                case ParameterType.DAYS_SINCE:
                case ParameterType.SECONDS_SINCE:
                    if (UInt32.TryParse(value, out wDataValue))
                    {
                        data = new byte[4];
                        for(int i=0;i<4;i++)
                        {
                            dataValue = (byte)(wDataValue % 0x100);
                            data[data.Length - 1 - i] = dataValue;
                            wDataValue = (wDataValue - dataValue) / 0x100;
                        }
                    }
                    break;
                case ParameterType.BOOLEAN:
                    // Boolean.Parse throws a FormatException for text other than true or false,
                    // unlike the numeric branches, which return null; true encodes as 0x01 and
                    // false as 0x00.
                    bDataValue = Boolean.Parse(value);
                    if(bDataValue)
                    {
                        data = new byte[1] { 0x01 };
                    }
                    else
                    {
                        data = new byte[1];
                    }
                    break;
                case ParameterType.HEX_STRING:
                case ParameterType.IPADDRESS:
                    // The variable-length types overwrite the parameter's DataBytes with the
                    // produced length so that ToByteArray sizes its buffer to match.
                    data = Functions.GetByteArrayFromHexString(value);
                    parameter.DataBytes = (byte)data.Length;
                    break;
                case ParameterType.PRINTALBE_STRING:
                case ParameterType.UTCTIME:                    
                case ParameterType.VALUE_LIST:
                    // Null or empty text gives an empty array and sets DataBytes to 0 without
                    // calling the ASCII conversion.
                    if (String.IsNullOrEmpty(value))
                    {
                        data = new byte[0];
                    }
                    else
                    {
                        data = Functions.GetByteArrayFromAsciiString(value, false);
                    }
                    parameter.DataBytes = (byte)data.Length;
                    break;
                case ParameterType.NUMBER_STRING:
                    // Each character is stored as its own code, so "042" gives {0x30, 0x34, 0x32};
                    // a null value throws on value.Length, and one non-digit aborts the whole
                    // conversion.
                    data = new byte[value.Length];
                    parameter.DataBytes = (byte)data.Length;
                    for (int i = 0; i < value.Length; i++)
                    {
                        if (char.IsDigit(value[i]))
                        {
                            data[i] = (byte)value[i];
                        }
                        else
                        {
                            throw new ArgumentException("cannot convert the input value into a valid byte array of type NUMBER_STRING. the input value contains characters which are not digits");
                        }
                    }
                    break;
                default:
                    // Any type code not listed above is treated as ASCII text, and its length
                    // becomes DataBytes.
                    data = Functions.GetByteArrayFromAsciiString(value, false);
                    parameter.DataBytes = (byte)data.Length;
                    break;
            }
            return data;
        }

        
        internal static EmbeddedConfigParameter CreateFromXml(String xmlString)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            doc.SelectSingleNode("/gid");

            return null;
        }

        /// <summary>
        /// Converts the embedded config parameter to const byte array.
        /// </summary>
        /// <returns></returns>
        internal byte[] ToByteArray()
        {
            // The output is GID, SubGID, ItemID, the type code, then the value; no length byte is
            // written, and the buffer is sized from DataBytes while the copy uses Value.Length, so
            // the two must agree.
            byte[] data = new byte[4 + DataBytes];
            data[0] = GID;
            data[1] = SubGID;
            data[2] = ItemID;
            data[3] = (byte)ParamType;
            Array.Copy(Value, 0, data, 4, Value.Length);

            return data;
        }

        public override string ToString()
        {
            // The value is shown as hex whatever its type, which makes this useful for logging raw
            // records.
            return String.Format("gid:{0} subgid:{1} itemid:{2} databytes:{3} type:{4} value:{5}",
                GID, SubGID, ItemID, DataBytes, ParamType.ToString(), Functions.GetHexStringFromByteArray(Value));
        }
    }
}
