using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using LORRIVEX.Logging;
using LORRIVEX.Comms;
using LORRIVEX.Comms.DeviceConfiguration.Schema;
using LORRIVEX.Comms.Devices;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
	/// <summary>
	/// This class provides the functionality to get and set the configuration of a RTU
	/// </summary>
	public abstract class ConfiguratorBase
	{
		#region members
		private Device _deviceInformation = null;
		private SchemaMapperBase _schemaMapper = null;

		#endregion

		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ConfiguratorBase"/> class.
		/// </summary>
		/// <param name="deviceInformation">The device information.</param>
		protected ConfiguratorBase(Device deviceInformation)
		{
			if (deviceInformation != null)
			{
				_deviceInformation = deviceInformation;
			}
			else
			{
				throw new ArgumentNullException("Device information can not be null.");
			}
			
			Errors = new List<string>();
		}

		#endregion

		#region public properties

		/// <summary>
		/// Gets or sets the schema mapper.
		/// </summary>
		/// <value>
		/// The schema mapper.
		/// </value>
		public SchemaMapperBase SchemaMapper
		{
			get { return _schemaMapper; }
			set { _schemaMapper = value; }
		}

		/// <summary>
		/// Gets the error list.
		/// </summary>
		/// <value>
		/// The error list.
		/// </value>
		public ReadOnlyCollection<string> ErrorList
		{
			get { return Errors.AsReadOnly(); }
		}

		#endregion

		#region protected properties

		/// <summary>
		/// Gets the error list.
		/// </summary>
		/// <value>
		/// The error list.
		/// </value>
		protected List<string> Errors { get; private set; }

		/// <summary>
		/// Gets the device information.
		/// </summary>
		/// <value>
		/// The device information.
		/// </value>
		protected Device DeviceInformation
		{
			get
			{
				return _deviceInformation;
			}
		}

		#endregion

		#region internal methods

		/// <summary>
		/// Resets the unit to the Factory Defaults.
		/// </summary>
		/// <returns>True if the Reset can be done, else false</returns>
		internal abstract bool Reset();

		/// <summary>
		/// Gets the configuration XML.
		/// </summary>
		/// <returns>A string containing the xml as read from the device</returns>
		internal abstract string GetConfigurationXML();

		/// <summary>
		/// Saves the configuration XML.
		/// </summary>
		/// <param name="xmlConfiguration">The XML configuration.</param>
		/// <returns>True if the configuration could be saved, else false</returns>
		internal abstract bool SaveConfigurationXML(string xmlConfiguration);

		/// <summary>
		/// Sets the date time.
		/// </summary>
		/// <param name="dateTime">The date time.</param>
		/// <returns>True if the date time could be written to the device, else false</returns>
		internal abstract bool SetDateTime(DateTime dateTime);

		/// <summary>
		/// Gets the date time.
		/// </summary>
		/// <returns></returns>
		internal abstract DateTime GetDateTime();

		#endregion

		#region public methods

		/// <summary>
		/// Gets the configuration.
		/// </summary>
		/// <returns></returns>
		public string GetConfiguration()
		{
			string xmlDocumentConfiguration = "";

			ApplicationLogger.LogInformation("getting xml configuration");

			Errors.Clear();
			
			xmlDocumentConfiguration = GetConfigurationXML();

			if (!string.IsNullOrEmpty(xmlDocumentConfiguration))
			{
				if (_deviceInformation.RequiresSchema)
				{
					ApplicationLogger.LogInformation(string.Format("mapping xml configuration using schema {0}", _deviceInformation.SchemaName));
					xmlDocumentConfiguration = SchemaMapper.MapSchema(xmlDocumentConfiguration, _deviceInformation.SchemaName);
				}
				else
				{
					xmlDocumentConfiguration = SchemaMapper.MapDefaultSchema(xmlDocumentConfiguration);
				}

				if (!string.IsNullOrEmpty(SchemaMapper.LastError))
				{
					Errors.Add(SchemaMapper.LastError);
				}
			}
			else
			{
				Errors.Add("The connection to the device could not be established");
				return string.Empty;
			}

			return xmlDocumentConfiguration;
		}

		/// <summary>
		/// Saves the configuration.
		/// </summary>
		/// <param name="xmlConfiguration">The XML configuration.</param>
		/// <returns>True if the configuration could be saved, else false</returns>
		public bool SaveConfiguration(string xmlConfiguration)
		{
			bool saveSuccessfull = true;
			Errors.Clear();

			ApplicationLogger.LogInformation("saving xml configuration");

			if (_deviceInformation.RequiresSchema)
			{
				ApplicationLogger.LogInformation(string.Format("unmapping xml configuration using schema {0}", _deviceInformation.SchemaName));
				xmlConfiguration = SchemaMapper.UnmapSchema(xmlConfiguration);
			}
			else
			{
				xmlConfiguration = SchemaMapper.UnmapDefaultSchema(xmlConfiguration);
			}

			if (!string.IsNullOrEmpty(SchemaMapper.LastError))
			{
				Errors.Add(SchemaMapper.LastError);
				saveSuccessfull = false;
			}

			saveSuccessfull = saveSuccessfull && SaveConfigurationXML(xmlConfiguration);

			return saveSuccessfull;
		}

		/// <summary>
		/// Sets the device date time.
		/// </summary>
		/// <param name="dateTime">The date time.</param>
		/// <returns>True if the date time could be written to the device, else false</returns>
		public bool SetDeviceDateTime(DateTime dateTime)
		{
			return SetDateTime(dateTime);
		}

		/// <summary>
		/// Gets the device date time.
		/// </summary>
		/// <returns></returns>
		public DateTime GetDeviceDateTime()
		{
			return GetDateTime();
		}

		/// <summary>
		/// Resets the device to the factory default.
		/// </summary>
		/// <returns>True if the Reset can be done, else false</returns>
		public bool ResetDevice()
		{
			Errors.Clear();

			ApplicationLogger.LogInformation("reset device requested");

			return Reset();
		}
		#endregion
	}
}
