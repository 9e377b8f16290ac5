using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.Devices.G7.Communication;
using LORRIVEX.Comms.Devices.G7.Helpers;
using Xunit;
using static LORRIVEX.Comms.DeviceConfiguration.G7ConfigParameter;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class G7ConfiguratorTests
    {
        /// <summary>
        /// Group [1] maps to "Configuration", which becomes the root element, so parameters with
        /// that GID sit directly under the root. [1,1] and [1,2] become the Network and Time
        /// elements.
        /// </summary>
        private readonly SideLockCommunication _sideLock = new SideLockCommunication(new Dictionary<List<int>, string>
        {
            { new List<int> { 1, 2 }, "Time" },
            { new List<int> { 1 }, "Configuration" },
            { new List<int> { 1, 1 }, "Network" }
        });

        /// <summary>
        /// HelpID is fixed at 4, which the tests assert as the HELPID attribute. valueList becomes
        /// ValueList for VALUE_LIST entries.
        /// </summary>
        private static G7ConfigParameterMetadata Parameter(List<int> gid, byte itemId, string name, G7ParameterType type, object value, params string[] valueList)
        {
            return new G7ConfigParameterMetadata { GID = gid, ItemID = itemId, Name = name, ParamType = type, ParameterValue = value, HelpID = 4, ValueList = valueList.ToList() };
        }

        /// <summary>
        /// Each call creates a new configurator wired to the shared _sideLock, so Written
        /// accumulates across saves within one test.
        /// </summary>
        private G7Configurator Configurator()
        {
            G7Configurator configurator = NtgRecords.Configurator<G7Configurator>(new Device());
            configurator.Communication = _sideLock;
            configurator.ConfigurationParameters = new List<G7ConfigParameterMetadata>
            {
                Parameter(new List<int> { 1, 1 }, 1, "Port", G7ParameterType.WORD, "80"),
                Parameter(new List<int> { 1, 1 }, 2, "IP Address", G7ParameterType.IPADDRESS, "C0A8010A"),
                Parameter(new List<int> { 1, 2 }, 1, "Start Date", G7ParameterType.DAYS_SINCE, "9000"),
                Parameter(new List<int> { 1, 2 }, 2, "Mode", G7ParameterType.VALUE_LIST, "1", "A", "B", "C"),
                Parameter(new List<int> { 1, 2 }, 3, "Level", G7ParameterType.BYTE, "3"),
                Parameter(new List<int> { 1 }, 9, "Id", G7ParameterType.DWORD, "1")
            };
            // Index 4 is Level. Marking it read-only makes it show READONLY="true" and keeps its
            // later edit out of Written.
            configurator.ConfigurationParameters[4].ReadOnly = true;
            return configurator;
        }

        private static XmlElement Field(XmlDocument doc, string path)
        {
            return (XmlElement)doc.SelectSingleNode("/Configuration/" + path);
        }

        [Fact]
        public void GroupTreeIsBuiltAndChangedValuesAreWritten()
        {
            G7Configurator configurator = Configurator();
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(configurator.GetConfiguration());

            // Time comes before Network although the parameter list starts with Network entries,
            // and Id comes last, directly under the root.
            Assert.Equal(new[] { "DAT1", "DAT2", "DAT3", "Time", "Network", "Id" }, doc.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            XmlElement port = Field(doc, "Network/Port");
            Assert.Equal("_x0031_", port.GetAttribute("ID"));
            Assert.Equal("4", port.GetAttribute("HELPID"));
            Assert.Equal("UINTEGER", port.GetAttribute("DATATYPE"));
            // The maximum follows the type: WORD gives 65535 and DWORD gives 4294967295.
            Assert.Equal("65535", port.GetAttribute("MAXVALUE"));
            Assert.Equal("80", port.InnerText);
            Assert.Equal("4294967295", Field(doc, "Id").GetAttribute("MAXVALUE"));
            // The IPADDRESS hex "C0A8010A" is shown dotted: C0=192, A8=168, 01=1, 0A=10.
            Assert.Equal("192.168.1.10", Field(doc, "Network/IPAddress").InnerText);
            Assert.Equal("DATETIME", Field(doc, "Time/StartDate").GetAttribute("DATATYPE"));
            // DAYS_SINCE "9000" is that many days after the base date and is rendered with the
            // culture's "G" pattern.
            Assert.Equal(new DateTime(2001, 1, 1).AddDays(9000).ToString("G"), Field(doc, "Time/StartDate").InnerText);
            // VALUE_LIST "1" shows as "B", so the stored value is a zero-based index into A#B#C.
            Assert.Equal("B", Field(doc, "Time/Mode").InnerText);
            Assert.Equal("A#B#C", Field(doc, "Time/Mode").GetAttribute("VALUESLIST"));
            Assert.Equal("true", Field(doc, "Time/Level").GetAttribute("READONLY"));

            Field(doc, "Network/Port").InnerText = "8080";
            Field(doc, "Network/IPAddress").InnerText = "10.0.0.7";
            // Ten days after the base date, so this edit is expected to be written as 10u.
            Field(doc, "Time/StartDate").InnerText = new DateTime(2001, 1, 11).ToString("G");
            Field(doc, "Time/Mode").InnerText = "C";
            Field(doc, "Time/Level").InnerText = "4";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));

            // Written holds StartDate as 10u, Mode "C" as index 2 (an int), Port as 8080u and the
            // address back in hex as "0A000007". Time fields come before Network ones, and
            // read-only Level is absent.
            Assert.Equal(new object[] { 10u, 2, 8080u, "0A000007" }, _sideLock.Written.Select(p => p.Value));
            Assert.Equal(new[] { 1, 1 }, _sideLock.Written[2].GID);
            // Item IDs 1,2,1,2 are StartDate, Mode, Port and IPAddress.
            Assert.Equal(new byte[] { 1, 2, 1, 2 }, _sideLock.Written.Select(p => p.ItemId));
        }

        [Fact]
        public void MalformedAddressIsSkippedAndARefusedWriteFailsTheSave()
        {
            G7Configurator configurator = Configurator();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(configurator.GetConfiguration());
            // The three-part address is skipped while Id is still written as 2u, and the save
            // returns true.
            Field(doc, "Network/IPAddress").InnerText = "10.0.7";
            Field(doc, "Id").InnerText = "2";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));
            Assert.Equal(new object[] { 2u }, _sideLock.Written.Select(p => p.Value));

            _sideLock.RefusedValues.Add(2);
            Field(doc, "Time/Mode").InnerText = "C";
            Field(doc, "Id").InnerText = "3";

            Assert.False(configurator.SaveConfiguration(doc.OuterXml));
            // Written keeps the 2u from the first save and records the refused 2. The save goes on
            // to write Id as 3u but returns false.
            Assert.Equal(new object[] { 2u, 2, 3u }, _sideLock.Written.Select(p => p.Value));
        }

        [Fact]
        public void UnsetDecimalAndDigitNamedParametersAreReadAndSaved()
        {
            // de-AT uses a decimal comma, so this shows DECIMAL text stays in the "1.5" form both
            // ways. The culture is restored in finally because CurrentCulture is per-thread state.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-AT");
            try
            {
                G7Configurator configurator = Configurator();
                // "1st Gate" becomes the element _x0031_stGate, with the leading digit escaped and
                // the space dropped. A null value gives empty text.
                configurator.ConfigurationParameters.Add(Parameter(new List<int> { 1, 1 }, 3, "1st Gate", G7ParameterType.BYTE, null));
                configurator.ConfigurationParameters.Add(Parameter(new List<int> { 1, 1 }, 4, "Rate", G7ParameterType.DECIMAL, "1.5"));
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(configurator.GetConfiguration());
                Assert.Equal(string.Empty, Field(doc, "Network/_x0031_stGate").InnerText);
                Assert.Equal("1.5", Field(doc, "Network/Rate").InnerText);

                Field(doc, "Network/_x0031_stGate").InnerText = "7";
                Field(doc, "Network/Rate").InnerText = "2.25";

                Assert.True(configurator.SaveConfiguration(doc.OuterXml));
                // BYTE is written as a byte and DECIMAL as a decimal.
                Assert.Equal(new object[] { (byte)7, 2.25m }, _sideLock.Written.Select(p => p.Value));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ElementNamingNoParameterAddsAnError()
        {
            G7Configurator configurator = Configurator();

            // The Unknown element matches no parameter, so the save fails and logs an error, yet
            // Id is still written.
            Assert.False(configurator.SaveConfiguration("<Configuration TYPE=\"GROUP\"><Unknown TYPE=\"FIELD\" ID=\"9\">1</Unknown><Id TYPE=\"FIELD\">2</Id></Configuration>"));
            Assert.Contains("FAILED to create a config parameter from xml element!", configurator.ErrorList);
            Assert.Equal(new object[] { 2u }, _sideLock.Written.Select(p => p.Value));
        }

        [Fact]
        public void DeviceWithoutGroupsOrClockSupportGivesNothing()
        {
            G7Configurator configurator = Configurator();
            // With no groups known, reading gives an empty string and the other operations return
            // false or DateTime.MinValue.
            configurator.Communication = new SideLockCommunication(new Dictionary<List<int>, string>());

            Assert.Equal(string.Empty, configurator.GetConfiguration());
            Assert.False(configurator.ResetDevice());
            Assert.False(configurator.SetDeviceDateTime(DateTime.Now));
            Assert.Equal(DateTime.MinValue, configurator.GetDeviceDateTime());
        }
    }
}
