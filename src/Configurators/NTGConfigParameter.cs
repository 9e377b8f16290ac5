/*
 * Moves device configuration parameters between XML elements and a binary record layout.
 * UnmapDataType checks an element's text against a target data type, rewrites some values into a
 * canonical form and records the type in the DATATYPE attribute. CreateFromXml takes the item ID
 * from the element and the group path from its ancestors. ConvertValueToByteArray encodes text by
 * ParamType and, for several types, sets DataBytes on the parameter. ToByteArray then packs GID,
 * ItemID, ParamType and Value into one length-prefixed record, so Value and DataBytes must be set
 * before it is called.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using LORRIVEX.Logging;
using LORRIVEX.Comms.Devices.NTG.Business;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
	/// <summary>
	/// NTG configuration parameter.
	/// </summary>
	public class NTGConfigParameter
	{
		/// <summary>
		/// Used only by UnmapDataType; both patterns are anchored with a * quantifier, so an empty
		/// text also matches.
		/// </summary>
		private static Regex _hexStringRegex = new Regex(@"^[0-9a-fA-F]*$");
		private static Regex _numberStringRegex = new Regex(@"^\d*$");
		
		//variables
		private Byte[] _gid;
		private Byte _itemId;
		private NTGConfigurationDataType _paramType;
		/// <summary>
		/// Number of bytes ToByteArray reserves for the value; it may differ from Value.Length when
		/// set by hand.
		/// </summary>
		private Byte _dataBytes;
		private Byte[] _value;


		//properties
		/// <summary>
		/// GID
		/// </summary>
		public Byte[] GID
		{
			get { return _gid; }
			set { _gid = value; }
		}

		/// <summary>
		/// Item identifier.
		/// </summary>
		public Byte ItemID
		{
			get { return _itemId; }
			set { _itemId = value; }
		}

		/// <summary>
		/// Parameter data type.
		/// </summary>
		public NTGConfigurationDataType ParamType
		{
			get { return _paramType; }
			set { _paramType = value; }
		}

		/// <summary>
		/// Number of data bytes.
		/// </summary>
		public Byte DataBytes
		{
			get { return _dataBytes; }
			set { _dataBytes = value; }
		}

		/// <summary>
		/// Raw values.
		/// </summary>
		public Byte[] Value
		{
			get { return _value; }
			set { _value = value; }
		}




		//constructors
		/// <summary>
		/// Initializes a new instance of the NTGConfigParameter class.
		/// </summary>
		public NTGConfigParameter()
		{
		}




		//static
		/// <summary>
		/// Convert a value to a byte array
		/// </summary>
		/// <param name="value">Value</param>
		/// <param name="parameter"></param>
		public static byte[] ConvertValueToByteArray(string value, NTGConfigParameter parameter)
		{
			Byte[] result = null;

			switch (parameter.ParamType)
			{
				case NTGConfigurationDataType.Byte:
					Byte tmpByte;
					if (Byte.TryParse(value, out tmpByte))
					{
						result = new Byte[] { tmpByte };
					}
					break;

				// Packs the number big-endian into two bytes and keeps only the low 16 bits. For
				// example, "258" gives {0x01, 0x02}. If parsing fails the array stays all zero,
				// and DataBytes is not set here.
				case NTGConfigurationDataType.Word:
					result = new Byte[2];
					uint tmpUInt;
					if (UInt32.TryParse(value, out tmpUInt))
					{
						for (int j = 0; j < 2; j++)
						{
							tmpByte = (Byte)(tmpUInt % 256);
							result[result.Length - 1 - j] = tmpByte;
							tmpUInt = (tmpUInt - tmpByte) / 256;
						}
					}
					break;

				case NTGConfigurationDataType.DWord:
				case NTGConfigurationDataType.DaysSince1ST_2001:
				case NTGConfigurationDataType.SecondsSinceMidnight:
					// Same big-endian loop over four bytes, so "16909060" gives {01, 02, 03, 04}.
					result = new Byte[4];
					if (UInt32.TryParse(value, out tmpUInt))
					{
						for (int j = 0; j < 4; j++)
						{
							tmpByte = (Byte)(tmpUInt % 256);
							result[result.Length - 1 - j] = tmpByte;
							tmpUInt = (tmpUInt - tmpByte) / 256;
						}
					}
					break;

				case NTGConfigurationDataType.BOOL:
					// Boolean.Parse throws a FormatException for anything but true or false, so
					// this case does not fail softly like the numeric ones.
					Boolean tmpBool = Boolean.Parse(value);
					if (tmpBool)
					{
						result = new Byte[] { 1 };
					}
					else
					{
						result = new Byte[1];
					}
					break;

				case NTGConfigurationDataType.HexString:
				case NTGConfigurationDataType.RegularExpression:
					result = Functions.GetByteArrayFromHexString(value);
					parameter.DataBytes = (byte)result.Length;
					break;

				case NTGConfigurationDataType.Value_List:
					// Expects the "value#list" text that UnmapDataType builds. With "B#A#B#C" the
					// last B is at index 2, giving 1, the zero-based position in the list. A value
					// that is not in the list finds only index 0 and gives -1.
					string[] tmpString = value.Split('#');
					short lastsequence = (short)(Array.LastIndexOf(tmpString, tmpString[0]) - 1);
					Byte[] numberOfValues = BitConverter.GetBytes(lastsequence);
					// On a little-endian machine index 1 of the BitConverter output is the high
					// byte, so the two characters hold the index high byte first.
					tmpString[0] = string.Empty + (Char)numberOfValues[1];
					tmpString[0] += (Char)numberOfValues[0];
					result = Functions.GetByteArrayFromAsciiString(tmpString[0], false);
					parameter.DataBytes = 2;
					break;

				case NTGConfigurationDataType.PvString:
					// An empty value leaves DataBytes unchanged, unlike the String case below,
					// which sets it to 0.
					if (string.IsNullOrEmpty(value))
					{
						result = new byte[0];
					}
					else
					{
						result = Encoding.UTF8.GetBytes(value);
						parameter.DataBytes = (byte)result.Length;
					}
					break;

				case NTGConfigurationDataType.NamedItem:
				case NTGConfigurationDataType.String:
					if (string.IsNullOrEmpty(value))
					{
						result = new byte[0];
					}
					else
					{
						result = Encoding.UTF8.GetBytes(value);
					}
					parameter.DataBytes = (byte)result.Length;
					break;

				case NTGConfigurationDataType.NumberString:
					result = new byte[value.Length];
					parameter.DataBytes = (byte)result.Length;
					// Stores each digit's character code, so "42" becomes {0x34, 0x32}.
					for (int t = 0; t < value.Length; t++)
					{
						if (Char.IsDigit(value[t]))
						{
							result[t] = (byte)value[t];
						}
						else
						{
							throw new ArgumentException("cannot convert the input value into a valid byte array of type " + 
								"NUMBER_STRING. the input value contains characters which are not digits");
						}
					}
					break;

				case NTGConfigurationDataType.IPAdress:

					result = new byte[6];

					// Commas are accepted as separators in place of dots.
					value = value.Replace(",", ".");

					// the address comes as eight hex digits, as UnmapDataType writes it
					string[] tmpIP = value.Split('.');
					Byte[] tmpByte4 = BitConverter.GetBytes(Int32.Parse(tmpIP[0], NumberStyles.HexNumber));
					// Reversing the little-endian BitConverter output puts the address in network
					// order, so "C0A80001" fills bytes 0 to 3 with C0 A8 00 01.
					Array.Reverse(tmpByte4);
					Array.Copy(tmpByte4, result, tmpByte4.Length);

					// An optional second part is read as a decimal UInt16 and written big-endian
					// into bytes 4 and 5, so ".502" adds 01 F6. Without it those bytes stay zero.
					if (tmpIP.Length == 2)
					{
						tmpByte4 = BitConverter.GetBytes(UInt16.Parse(tmpIP[1]));
						Array.Reverse(tmpByte4);
						Array.Copy(tmpByte4, 0, result, 4, tmpByte4.Length);
					}

					break;

				default:
					if (string.IsNullOrEmpty(value))
					{
						result = new byte[0];
					}
					else
					{
						result = Functions.GetByteArrayFromAsciiString(value, false);
						parameter.DataBytes = (byte)result.Length;
					}
					break;
			}
			return result;
		}

		/// <summary>
		/// Creates the from XML.
		/// </summary>
		/// <param name="xmlElement">The XML element.</param>
		/// <returns></returns>
		internal static NTGConfigParameter CreateFromXml(XmlElement xmlElement)
		{
			NTGConfigParameter config = new NTGConfigParameter();
			try
			{
				string strID = xmlElement.GetAttribute("ID");
				// XmlConvert.DecodeName undoes XML name escaping before the decimal byte parse.
				// Any failure here or in the group walk is logged, and the method returns null
				// instead of throwing.
				config.ItemID = Convert.ToByte(XmlConvert.DecodeName(strID));
				config.GID = GetGroupHierarchy(xmlElement);
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogError("Error creating NTGConfigParameter from xml structure. Is the xml document corrupt?", ex);
				config = null;
			}

			return config;
		}

		/// <summary>
		///  Convert the NTGConfigParameter structure to a byte array.
		/// </summary>
		internal byte[] ToByteArray()
		{
			// Layout is [GID length][GID bytes][ItemID][ParamType][value]. GID {1,5} with
			// DataBytes 2 gives 7 bytes. A Value shorter than DataBytes leaves trailing zeros, and
			// a longer one makes Array.Copy throw.
			byte[] result = new byte[this.GID.Length + 3 + this.DataBytes];
			result[0] = (byte)this.GID.Length;

			Array.Copy(this.GID, 0, result, 1, this.GID.Length);
			result[this.GID.Length + 1] = this.ItemID;
			result[this.GID.Length + 2] = (byte)this.ParamType;
			Array.Copy(this.Value, 0, result, this.GID.Length + 3, this.Value.Length);
			return result;
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		public override string ToString()
		{
			return string.Format("gid:{0} itemid:{1} databytes:{2} type:{3} value:{4}", BitConverter.ToString(this.GID), this.ItemID,
				this.DataBytes, this.ParamType.ToString(), Functions.GetHexStringFromByteArray(this.Value));
		}


		/// <summary>
		/// Unmaps the datatype.
		/// </summary>
		/// <param name="element">The element.</param>
		/// <param name="destinationType">Type of the destination.</param>
		internal static bool UnmapDataType(XmlElement element, string destinationType)
		{
			uint tmpuint;
			DateTime tmpDateTime;
			TimeSpan tmpTimeSpan;
			bool mapped = true;

			// Comes before the switch because the final write uses the DATATYPE indexer, which
			// finds only an attribute that already exists.
			NTGConfigurator.CreateAttributeIfNotExists(element, "DATATYPE");
			switch (destinationType)
			{
				case "BYTE":
					mapped = UInt32.TryParse(element.InnerText, out tmpuint);
					if (mapped && tmpuint >= 0 && tmpuint <= Byte.MaxValue) { /* ok */ }
					else
					{
						mapped = false;
					}
					break;

				case "WORD":
					mapped = UInt32.TryParse(element.InnerText, out tmpuint);
					if (mapped && tmpuint >= 0 && tmpuint <= UInt16.MaxValue) { /* ok */ }
					else
					{
						mapped = false;
					}
					break;

				case "DWORD":
					mapped = UInt32.TryParse(element.InnerText, out tmpuint);
					if (mapped && tmpuint >= 0 && tmpuint <= UInt32.MaxValue) { /* ok */ }
					else
					{
						mapped = false;
					}
					break;

				case "UTCTIME":
					mapped = DateTime.TryParse(element.InnerText, NTGConfigurator.DeviceCulture, DateTimeStyles.None, out tmpDateTime);
					if (mapped)
					{
						// Rewrites the text into the sortable "s" form, such as
						// 2001-01-11T08:00:00.
						element.InnerText = tmpDateTime.ToString("s", NTGConfigurator.DeviceCulture);
					}
					break;

				case "DAYS_SINCE":
					try
					{
						mapped = DateTime.TryParse(element.InnerText, NTGConfigurator.DeviceCulture, DateTimeStyles.None, out tmpDateTime);
						if (mapped)
						{
							// Counts whole days from 1 January 2001, so 2001-01-11 becomes "10".
							// The checked cast throws for dates a day or more earlier; the catch
							// turns that into a false result.
							tmpTimeSpan = tmpDateTime.Subtract(new DateTime(2001, 1, 1));
							element.InnerText = Convert.ToString(checked((uint)(tmpTimeSpan.TotalDays)));
						}
					}
					catch (Exception ex)
					{
						ApplicationLogger.LogError(string.Format("the conversion to DAYS_SINCE failed: {0}", element.InnerText), ex);
						mapped = false;
					}
					break;

				case "SECONDS_SINCE":
					try
					{
						mapped = DateTime.TryParse(element.InnerText, NTGConfigurator.DeviceCulture, DateTimeStyles.None, out tmpDateTime);
						if (mapped)
						{
							// Keeps only the time of day, so any date at 01:30:00 becomes "5400".
							element.InnerText = Convert.ToString((uint)(tmpDateTime.TimeOfDay.TotalSeconds));
						}
					}
					catch (Exception ex)
					{
						ApplicationLogger.LogError(string.Format("the conversion to SECS_SINCE failed: {0}", element.InnerText), ex);
						mapped = false;
					}
					break;

				case "LIST":
				case "VALUE_LIST":
					//use VALUESLIST attribute from xml to convert value
					if (!element.HasAttribute("VALUESLIST"))
					{
						mapped = false;
					}
					else
					{
						// Appends the list after a '#' separator, which is the form the Value_List
						// case in ConvertValueToByteArray splits apart.
						element.InnerText = element.InnerText + "#" + element.Attributes["VALUESLIST"].Value;
					}
					break;

				case "HEX_STRING":
					mapped = _hexStringRegex.Match(element.InnerText).Success;

					break;

				case "NUMBER_STRING":
					mapped = _numberStringRegex.Match(element.InnerText).Success;
					break;


				case "IPADDRESS":
					StringBuilder retValue = new StringBuilder();
					string[] ipAddress = element.InnerText.Split('.');
					// Requires exactly four dotted parts that each parse as a byte before any text
					// is rewritten.
					if (ipAddress.Length != 4 || !Array.TrueForAll(ipAddress, part => byte.TryParse(part, out _))) { mapped = false; break; }
					retValue.Append(Convert.ToInt32(ipAddress[0]).ToString("X2").PadLeft(2, '0'));
					retValue.Append(Convert.ToInt32(ipAddress[1]).ToString("X2").PadLeft(2, '0'));
					retValue.Append(Convert.ToInt32(ipAddress[2]).ToString("X2").PadLeft(2, '0'));
					retValue.Append(Convert.ToInt32(ipAddress[3]).ToString("X2").PadLeft(2, '0'));
					element.InnerText = retValue.ToString();
					break;

				case "REGEXPRESSION":
					if (element.HasAttribute("MINVALUE"))
					{
						// Uses the MINVALUE attribute as the pattern. It is not anchored here, so
						// a match anywhere in the text counts.
						mapped = Regex.Match(element.InnerText, element.Attributes["MINVALUE"].Value).Success;
					}
					else
					{
						mapped = false;
					}
					break;
			}

			// An unlisted destinationType falls through with mapped still true and is recorded as
			// the DATATYPE.
			if (mapped)
			{
				element.Attributes["DATATYPE"].Value = destinationType;
			}
			return mapped;
		}

		/// <summary>
		/// Gets the group hierarchy
		/// </summary>
		/// <param name="childNode">the description element</param>
		/// <returns>GID</returns>
		private static Byte[] GetGroupHierarchy(XmlElement childNode)
		{
			// Result is ordered from the outermost group to the nearest parent. For <G ID="1"><G
			// ID="5"><P ID="7"/></G></G> it is {1,5}.
			List<Byte> GIDs = new List<byte>();

			GetGroupHierarchy(childNode, GIDs);

			return GIDs.ToArray();
		}

		#region Helper Methods
		private static void GetGroupHierarchy(XmlElement childNode, IList<Byte> groupHierarchy)
		{
			// Stops at the document node. A parent without a usable ID throws into the empty
			// catch, which ends the walk and keeps only the IDs of nearer ancestors.
			if (childNode.ParentNode != null && childNode.ParentNode.NodeType == XmlNodeType.Element)
			{
				try
				{
					groupHierarchy.Insert(0, Convert.ToByte(XmlConvert.DecodeName(childNode.ParentNode.Attributes["ID"].Value)));
					GetGroupHierarchy((XmlElement)childNode.ParentNode, groupHierarchy);
				}
				catch
				{
				}
			}
		}

		#endregion
	}
}
