using System;
using System.Globalization;
using System.Xml;

using System.Collections.Generic;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Logging;
using LORRIVEX.Comms.Devices;

namespace LORRIVEX.Comms.DeviceConfiguration
{
	/// <summary>
	/// This class defines a G7 parameter for the metadata,which is the 
	/// definition for a parameter. This includes the parameter's unique 
	/// ID, type, data type and name.
	/// </summary>
	public class G7ConfigParameterMetadata : G7ConfigParameter
	{
		private string _name = string.Empty;

		// private fields and statics for xml output
		private const string _maxValueAttribute = "MAXVALUE";
		private const string _minValueAttribute = "MINVALUE";

		internal bool IsNameSet
		{
			get
			{
				if (this.Name == string.Empty)
					return false;
				else
					return true;
			}
		}

		internal bool IsMinValueSet
		{
			get
			{
				if (this.MinValue == 0 || System.Convert.ToInt32(this.MinValue) == 0)
					return false;
				else
					return true;
			}
		}

		internal bool IsMaxValueSet
		{
			get
			{
				if (this.MaxValue == UInt16.MaxValue || this.MaxValue == 0)
					return false;
				else
					return true;
			}
		}

		internal bool IsDefaultValueSet
		{
			get
			{
                if (this.DefaultValue == null || Convert.ToString(this.DefaultValue) == "")
					return false;
				else
					return true;
			}
		}

		internal dynamic MinimumValue
		{
			get
			{
				return this.MinValue;
			}
			set
			{
				this.MinValue = (ushort) value;
			}
		}

		internal dynamic MaximumValue
		{
			get
			{
				return this.MaxValue;
			}
			set
			{
				this.MaxValue = (ushort) value;
			}
		}

		internal bool IsReadOnly
		{
			get
			{
				if (ReadOnly)
					return true;
				else
					return false;
			}
		}

		internal bool ParameterNotSetYet
		{
			get
			{
				if (this.ParameterValue == null) //Validation for G7 Frequencies, used for LogReader
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		public G7ConfigParameterMetadata()
		{
		}

		
		// static method
		internal static string ConvertValueToString(dynamic value, G7ParameterType inputDataType, List<string> ValueList)
		{
			string converted = "";
			if (value == null) return converted;

			switch(inputDataType)
			{
				case G7ParameterType.BYTE:
					converted = Byte.Parse(value.ToString()).ToString();
					break;
				case G7ParameterType.WORD:
					converted = UInt32.Parse(value.ToString()).ToString();
					break;
				case G7ParameterType.DWORD:
				case G7ParameterType.DAYS_SINCE:
				case G7ParameterType.SECONDS_SINCE:
					converted = UInt32.Parse(value.ToString()).ToString();
					break;
				case G7ParameterType.BOOLEAN:
					if(value == "False" || value == "false")
                        converted = bool.FalseString;
					else
                        converted = bool.TrueString;
					break;
				case G7ParameterType.HEX_STRING:	// not really a G7 type =(
				case G7ParameterType.IPADDRESS:	// not really a G7 type either =(
					converted = Convert.ToString(value);
					break;
				case G7ParameterType.VALUE_LIST:
					uint index = UInt32.Parse(value.ToString());
					converted = "";

					if (ValueList.Count > 0)
					{
						int count = 0;
						//start with the value in the xml file to show as the first value
						foreach(string val in ValueList)
						{
							if(count == index)
								converted = val;
							count++;
						}
						//now add the rest of the list values to complete the list
						foreach(string val in ValueList)
						{
							converted += "#" + val; //format is value # list separated by #
						}
					}
					break;
				case G7ParameterType.PRINTABLE_STRING:
				case G7ParameterType.UTCTIME:
					converted = Convert.ToString(value);
					break;
				case G7ParameterType.NUMBER_STRING:
					converted = Convert.ToString(value);
					break;					
				case G7ParameterType.DECIMAL:
					decimal val2 = decimal.Parse(value, CultureInfo.InvariantCulture);
					converted = val2.ToString(CultureInfo.InvariantCulture);
					break;
			}

			return converted;
		}

		/// <summary>
		/// This method converts this parameter object into
		/// its XML equivalent
		/// </summary>
		/// <param name="element">the XmlElement that the equivalent object is to be appended to.  
		/// If there is no input parameter, the equivalent object is expected to be the main parent node.</param>
		/// <returns>XmlDocument containing the XML equivalent of this object</returns>
		internal XmlDocument ToXML(XmlElement element, CultureInfo conversionCulture)
		{
			// declarations and initialization
			XmlDocument outputDoc = null;
			XmlElement newElement = null;
			XmlAttribute attrib;
			string modifiedName = "";


			if(element == null)
			{
				// we are creating a new document, and the new element will become the root element
				outputDoc = new XmlDocument();
			}	
			else
			{
				// objDocment wasn't null, hence belongs to a document
				outputDoc = element.OwnerDocument;
			}

			
			modifiedName = this.Name;
			
			//strip any " " out of the name
			if (modifiedName.Contains(" "))
				modifiedName = modifiedName.Replace(" ", "");
	
			//strip any "#" out of the name
			if (modifiedName.Contains("#"))
				modifiedName = modifiedName.Replace("#", "");

			try
			{
				//name the node as the parameter name
				newElement = outputDoc.CreateElement(XmlConvert.EncodeName(modifiedName));
			}
			catch(Exception)
			{
			}

			// attach ID
			attrib = outputDoc.CreateAttribute("ID");
			attrib.Value = System.Xml.XmlConvert.EncodeName(this.ItemID.ToString());
			newElement.Attributes.Append(attrib);

			// attach Type
			attrib = outputDoc.CreateAttribute("TYPE");
			attrib.Value = "FIELD";
			newElement.Attributes.Append(attrib);

			//attach Help ID
			attrib = outputDoc.CreateAttribute("HELPID");
			attrib.Value = this.HelpID.ToString();
			newElement.Attributes.Append(attrib);

			// attach min value
			attrib = outputDoc.CreateAttribute(G7ConfigParameterMetadata._minValueAttribute);
			if(this.IsMinValueSet)
			{
				// 20090907: changed to check for NUMBER_STRING and PRINTABLE_STRING 
				// instead of just LIST or not.  This fixes the issue of values with 
				// 'L' or 'H' not being read properly with the ConvertValueToString method.
				if(this.ParamType == G7ParameterType.NUMBER_STRING || this.ParamType == G7ParameterType.PRINTABLE_STRING || this.ParamType == G7ParameterType.HEX_STRING)
				{
					attrib.Value = this.MinValue.ToString();
				}
				else
				{
					attrib.Value = ConvertValueToString(this.MinValue, this.ParamType, this.ValueList);
				}
			}
			else
			{
				attrib.Value = string.Empty;
			}
			newElement.Attributes.Append(attrib);

			// attach maxvalue
			attrib = outputDoc.CreateAttribute(G7ConfigParameterMetadata._maxValueAttribute);
			if(this.IsMaxValueSet)
			{
				// 20090907: changed to check for NUMBER_STRING and PRINTABLE_STRING 
				// instead of just LIST or not.  This fixes the issue of values with 
				// 'L' or 'H' not being read properly with the ConvertValueToString method.
				if(this.ParamType == G7ParameterType.NUMBER_STRING || this.ParamType == G7ParameterType.PRINTABLE_STRING || this.ParamType == G7ParameterType.HEX_STRING)
				{
					attrib.Value = this.MaxValue.ToString();
				}
				else
				{
					attrib.Value = ConvertValueToString(this.MaxValue, this.ParamType, this.ValueList);
				}
			}
			else
			{
				attrib.Value = string.Empty;
			}
			newElement.Attributes.Append(attrib);

			// attach default value
			attrib = outputDoc.CreateAttribute("DEFAULTVALUE");
			if(this.IsDefaultValueSet)
			{
				attrib.Value = G7ConfigParameterMetadata.ConvertValueToString(this.DefaultValue, this.ParamType, this.ValueList);				
			}
			else
			{
				attrib.Value = string.Empty;
			}
			newElement.Attributes.Append(attrib);

			// attach data type
			attrib = outputDoc.CreateAttribute("DATATYPE");
			attrib.Value = this.ParamType.ToString();
			newElement.Attributes.Append(attrib);

            //attach Read-Only attribute if it's readonly
            if (this.IsReadOnly)
            {
                attrib = outputDoc.CreateAttribute("READONLY");
                attrib.Value = "true";
                newElement.Attributes.Append(attrib);
            }
			if (this.ParameterNotSetYet && this.IsDefaultValueSet)
			{
				newElement.InnerText = G7ConfigParameterMetadata.ConvertValueToString(this.DefaultValue, this.ParamType, this.ValueList);
			}
			else if (this.ValueList.Count  > 0)
			{
				//this will be in the format of value # list
				newElement.InnerText = G7ConfigParameterMetadata.ConvertValueToString(this.ParameterValue, this.ParamType, this.ValueList);
			}
			else
			{
				newElement.InnerText = G7ConfigParameterMetadata.ConvertValueToString(this.ParameterValue, this.ParamType, this.ValueList);
			}
			
			MapDataType(newElement);	// this function fixes the attributes based on the datatype			

			if (element == null)
				outputDoc.AppendChild(newElement);
			else
				element.AppendChild(newElement);

			return outputDoc;
		}
		
		public override string ToString()
		{
			return string.Format("name: {0}, gid:{1} itemid:{2} type:{3}",
										this.Name, this.GID, this.ItemID, this.ParamType.ToString());
		}

		/// <summary>
		/// This method takes an XmlElement and uses information on the datatype and
		/// parameter type to format the XmlElement so that HMX can understand it.
		/// It's purpose is to standardize all the datatypes to what HMX uses and be able 
		/// to produce the attributes HMX expects.
		/// </summary>
		/// <param name="element">element being analyzed and transformed</param>
		/// <returns>bool indicating whether the method succeeded</returns>
		private bool MapDataType(XmlElement element)
		{
			bool status = false;
			XmlAttribute attrib;

			// if there is no datatype, no point in mapping
			if (element.HasAttribute("DATATYPE"))
			{
				// red the datatype
				status = true;
				attrib = element.Attributes["DATATYPE"];
				ApplicationLogger.LogDebug(string.Format("mapping parameter to datatype: {0}", attrib.Value));

				switch (attrib.Value)
				{
					#region G7 datatypes
					#region BYTE cases
					case "BYTE":
						{
							element.Attributes["DATATYPE"].Value = "BYTE";
							G7Configurator.CreateAttributeIfNotExists(element, G7ConfigParameterMetadata._maxValueAttribute);
							SetAttributeValueIfEmptyString(element.Attributes[G7ConfigParameterMetadata._maxValueAttribute], Byte.MaxValue.ToString());
							G7Configurator.CreateAttributeIfNotExists(element, G7ConfigParameterMetadata._minValueAttribute);
							SetAttributeValueIfEmptyString(element.Attributes[G7ConfigParameterMetadata._minValueAttribute], Byte.MinValue.ToString());
						}
						break;
					#endregion
					#region WORD cases
					case "WORD":
						{
							element.Attributes["DATATYPE"].Value = "UINTEGER";
							G7Configurator.CreateAttributeIfNotExists(element, G7ConfigParameterMetadata._maxValueAttribute);
							SetAttributeValueIfEmptyString(element.Attributes[G7ConfigParameterMetadata._maxValueAttribute], UInt16.MaxValue.ToString());
							G7Configurator.CreateAttributeIfNotExists(element, G7ConfigParameterMetadata._minValueAttribute);
							SetAttributeValueIfEmptyString(element.Attributes[G7ConfigParameterMetadata._minValueAttribute], UInt16.MinValue.ToString());
						}
						break;
					#endregion
					#region DWORD cases
					case "DWORD":
						{
							element.Attributes["DATATYPE"].Value = "UINTEGER";
							G7Configurator.CreateAttributeIfNotExists(element, G7ConfigParameterMetadata._maxValueAttribute);
							SetAttributeValueIfEmptyString(element.Attributes[G7ConfigParameterMetadata._maxValueAttribute], UInt32.MaxValue.ToString());
							G7Configurator.CreateAttributeIfNotExists(element, G7ConfigParameterMetadata._minValueAttribute);
							SetAttributeValueIfEmptyString(element.Attributes[G7ConfigParameterMetadata._minValueAttribute], UInt32.MinValue.ToString());
						}
						break;
					#endregion
					#region UTCTIME cases
					case "UTCTIME":
						{
							try
							{
								/*
								 * 20090907 - don't really understand why they made this class use 
								 * CST instead of UTC time.  Something about a conversion somewhere in the code?
								 * a quick search found only 1 place where we use convert to localtime... 
								 * and it's on HMX... 
								 * 
								 * anyways, because HMX requires CST instead of UTC, I will map the 
								 * UTC time to a DATETIME with CST time.
								 * 
								 * if we ever take HMX out, remove the mapping and use DATETIME, 
								 * which will automatically convert it to display the local time.
								 */
								element.Attributes["DATATYPE"].Value = "DATETIME";

								string value = element.InnerText;

								DateTime dt = DateTime.Parse(value);

								element.InnerText = dt.ToString("G");

							}
							catch (Exception ex)
							{
								ApplicationLogger.LogError("could not map datatype for this parameter", ex);
                                element.InnerText = DateTime.Now.ToString("G");
								status = false;
							}
						}
						break;
					#endregion
					#region DAYS_SINCE cases
					case "DAYS_SINCE":
						{
							try
							{
								//NOTE: G7 EPOCH is January 1, 2001
								DateTime myDate = new DateTime(2001, 1, 1); //USING DATETIME BUT ITS THE CST (LOCAL) TIME
								myDate = myDate.AddDays(Int32.Parse(element.InnerText));
								element.InnerText = myDate.ToString("G");
								G7Configurator.CreateAttributeIfNotExists(element, _minValueAttribute);
								G7Configurator.CreateAttributeIfNotExists(element, _maxValueAttribute);
								if (String.IsNullOrEmpty(element.Attributes[_minValueAttribute].Value))
									element.Attributes[_minValueAttribute].Value = new DateTime(2001, 1, 1).ToString("G");
								else
								{
									int days = Convert.ToInt32(element.Attributes[_minValueAttribute].Value);
									element.Attributes[_minValueAttribute].Value = (new DateTime(2001, 1, 1)).AddDays(days).ToString("G");
								}
								if (!String.IsNullOrEmpty(element.Attributes[_maxValueAttribute].Value))
								{
									int days = Convert.ToInt32(element.Attributes[_maxValueAttribute].Value);
									element.Attributes[_maxValueAttribute].Value = (new DateTime(2001, 1, 1)).AddDays(days).ToString("G");
								}
								element.Attributes["DATATYPE"].Value = "DATETIME";
							}
							catch (Exception ex)
							{
								ApplicationLogger.LogError("could not map datatype for this parameter", ex);
								element.InnerText = DateTime.Now.ToString("G");
								status = false;
							}
						}
						break;
					#endregion
					#region SECONDS_SINCE cases
					case "SECONDS_SINCE":
						{
							try
							{
								//NOTE: G7 EPOCH is January 1, 2001
								DateTime myDate = new DateTime(2001, 1, 1); 
								myDate = myDate.AddSeconds(Int32.Parse(element.InnerText));
								element.InnerText = myDate.ToString("G");
								G7Configurator.CreateAttributeIfNotExists(element, _minValueAttribute);
								G7Configurator.CreateAttributeIfNotExists(element, _maxValueAttribute);
								if (String.IsNullOrEmpty(element.Attributes[_minValueAttribute].Value))
									element.Attributes[_minValueAttribute].Value = new DateTime(2001, 1, 1).ToString("G");
								else
								{
									int seconds = Convert.ToInt32(element.Attributes[_minValueAttribute].Value);
									element.Attributes[_minValueAttribute].Value = (new DateTime(2001, 1, 1)).AddSeconds(seconds).ToString("G");
								}
								if (!String.IsNullOrEmpty(element.Attributes[_maxValueAttribute].Value))
								{
									int seconds = Convert.ToInt32(element.Attributes[_maxValueAttribute].Value);
									element.Attributes[_maxValueAttribute].Value = (new DateTime(2001, 1, 1)).AddSeconds(seconds).ToString("G");
								}
								element.Attributes["DATATYPE"].Value = "TIME";
							}
							catch (Exception ex)
							{
								ApplicationLogger.LogError("could not map datatype for this parameter", ex);
								element.InnerText = DateTime.Now.ToString("G");
								status = false;
							}
						}
						break;
					#endregion
					#region VALUE_LIST cases
					case "VALUE_LIST":
						{
							try
							{
								// sets the parameter type to text and the output to the index value only
								element.Attributes["DATATYPE"].Value = "TEXT";

								G7Configurator.CreateAttributeIfNotExists(element, "VALUESLIST");

								// does the xml follow the configuration format? 
								if (element.InnerText.IndexOf("#") != -1 && element.InnerText.IndexOf("#") != 0 && element.InnerText.IndexOf("#") != element.InnerText.Length - 1)
								{
									// assigns the list portion to the value list attribute
									element.Attributes["VALUESLIST"].Value = element.InnerText.Substring(element.InnerText.IndexOf("#") + 1);
									// assigns the index portion to the element 
									element.InnerText = element.InnerText.Substring(0, element.InnerText.IndexOf("#"));
								}
								else
								{
									// if the xml follows the format 'text # lists', then the if statement should always pass.
									// if it happens to fall through, then something's wrong with the xml file
									ApplicationLogger.LogError(string.Format("could not map datatype for this parameter: {0}", element.InnerText));
									element.InnerText = " # ";
								}
							}
							catch (Exception ex)
							{
								ApplicationLogger.LogError("could not map datatype for this parameter", ex);
								status = false;
							}
						}
						break;
					#endregion
					#region REGEXPRESSION cases
					case "REGEXPRESSION":
						{
							try
							{
								// sets the parameter type to regexpression and the output to the index value
								element.Attributes["DATATYPE"].Value = "REGEXPRESSION";
							}
							catch (Exception ex)
							{
								ApplicationLogger.LogError("could not map datatype for this parameter", ex);
								status = false;
							}
						}
						break;
					#endregion
					#region IPADDRESS cases
					case "IPADDRESS":
						{
							string value = string.Empty;
							try
							{
								// get each individual decimal value
								value = value + Convert.ToInt32(element.InnerText.Substring(0, 2), 16);
								value += ".";
								value = value + Convert.ToInt32(element.InnerText.Substring(2, 2), 16);
								value += ".";
								value = value + Convert.ToInt32(element.InnerText.Substring(4, 2), 16);
								value += ".";
								value = value + Convert.ToInt32(element.InnerText.Substring(6, 2), 16);
								element.InnerText = value;
							}
							catch (Exception ex)
							{
								ApplicationLogger.LogError("could not map datatype for this parameter", ex);
								status = false;
							}
							element.Attributes["DATATYPE"].Value = "IPADDRESS";
						}
						break;
					#endregion
					#region BOOLEAN cases
					case "BOOLEAN":	// don't really have to do anything, it's the same as the TGR one
						element.Attributes["DATATYPE"].Value = "BOOLEAN";
						break;
					#endregion
					#region HEX_STRING and ipaddress cases
					case "HEX_STRING":	// invalid for G7, only used for dev purpose
						element.Attributes["DATATYPE"].Value = "HEXTEXT";
						break;
					#endregion
					#region print str / number str cases
					case "PRINT_STR":
					case "NUMBER_STRING":
						element.Attributes["DATATYPE"].Value = "TEXT";
						break;
					#endregion
					#region decimal cases
					case "DECIMAL":
						element.Attributes["DATATYPE"].Value = "DECIMAL";
						break;
					#endregion
					#endregion
					#region custom datatypes
					default:
						element.Attributes["DATATYPE"].Value = "TEXT";
						break;
					#endregion
				}
			}

			return status;
		}

		// helper method for mapping
		private void SetAttributeValueIfEmptyString(XmlAttribute attrib, string value)
		{
			if (String.IsNullOrEmpty(attrib.Value))
				attrib.Value = value;
		}
	}
}
