using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.DeviceConfiguration.Schema;
using LORRIVEX.Comms.Devices.NTG;
using LORRIVEX.Comms.Devices.StandIns;
using Xunit;
using static LORRIVEX.Comms.DeviceConfiguration.Tests.NtgRecords;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class EmbeddedConfiguratorTests : IDisposable
    {
        /// <summary>
        /// Element names are XML-escaped, with _x0031_ standing for the digit 1 and _x0032_ for 2.
        /// So PortPath, ModePath and LevelPath address the parameters seeded at {1,1,1}, {1,1,2}
        /// and {1,2,1}.
        /// </summary>
        private const string PortPath = "/Configuration/_x0031_/_x0031_/_x0031_";
        private const string ModePath = "/Configuration/_x0031_/_x0031_/_x0032_";
        private const string LevelPath = "/Configuration/_x0031_/_x0032_/_x0031_";

        private readonly NTGDeviceStandIn _device = new NTGDeviceStandIn();

        public EmbeddedConfiguratorTests()
        {
            // WORD 1..9000, value 80; read-only BYTE 3; BYTE 5
            _device.AddParameter(new byte[] { 1, 1, 1 }, Embedded(1, 1, 1, 2, 2, Name | Min | Max, "Port", new byte[] { 0, 1 }, new byte[] { 0x23, 0x28 }), new byte[] { 0, 80 });
            // Mode is flagged read-only, so edits to it in the XML are expected never to reach the
            // device.
            _device.AddParameter(new byte[] { 1, 1, 2 }, Embedded(1, 1, 2, 1, 1, Name | ReadOnly, "Mode"), new byte[] { 3 });
            // Level carries no name or limit flags and holds one byte, which the save test relies
            // on when it writes 300.
            _device.AddParameter(new byte[] { 1, 2, 1 }, Embedded(1, 2, 1, 1, 1, 0, null), new byte[] { 5 });
        }

        public void Dispose()
        {
            _device.Dispose();
        }

        /// <summary>
        /// Runs a full read, edit and save cycle, and checks that only the one acceptable edit is
        /// stored.
        /// </summary>
        [Fact]
        public void ConfigurationIsReadChangedAndSaved()
        {
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port));

            XmlDocument doc = Load(configurator.GetConfiguration());

            XmlElement port = (XmlElement)doc.SelectSingleNode(PortPath);
            // 80 comes from the big-endian value {0,80}, and the limit bytes show as MINVALUE 1
            // and MAXVALUE 9000 (0x2328 = 9000). TEXT carries the name with an [EN] prefix.
            Assert.Equal("80", port.InnerText);
            Assert.Equal("[EN]Port", port.GetAttribute("TEXT"));
            Assert.Equal("UINTEGER", port.GetAttribute("DATATYPE"));
            Assert.Equal("1", port.GetAttribute("MINVALUE"));
            Assert.Equal("9000", port.GetAttribute("MAXVALUE"));
            Assert.True(((XmlElement)doc.SelectSingleNode(ModePath)).HasAttribute("READONLY"));
            Assert.Equal("5", doc.SelectSingleNode(LevelPath).InnerText);

            // Three edits: Port stays inside 1..9000, Mode targets a read-only field, and Level
            // 300 does not fit the single byte.
            port.InnerText = "8080";
            doc.SelectSingleNode(ModePath).InnerText = "4";
            doc.SelectSingleNode(LevelPath).InnerText = "300";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));

            // Exactly one SET_CONFIGURATION_PARAMETER means the Mode and Level edits, and the
            // untouched fields, produced no write at all.
            Assert.Single(_device.Received, c => c.Code == (ushort)NTGCommands.SET_CONFIGURATION_PARAMETER);
            doc = Load(Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port)).GetConfiguration());
            Assert.Equal("8080", doc.SelectSingleNode(PortPath).InnerText);
            Assert.Equal("3", doc.SelectSingleNode(ModePath).InnerText);
            Assert.Equal("5", doc.SelectSingleNode(LevelPath).InnerText);
        }

        [Fact]
        public void SavingTheFirstReadAgainUndoesTheChange()
        {
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port));
            // The unedited XML string is kept so it can be saved again after the 8080 edit.
            string firstRead = configurator.GetConfiguration();
            XmlDocument doc = Load(firstRead);
            doc.SelectSingleNode(PortPath).InnerText = "8080";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));
            Assert.True(configurator.SaveConfiguration(firstRead));

            // After both saves the port must hold its seeded {0,80} again.
            Assert.Equal(new byte[] { 0, 80 }, _device.GetValue(new byte[] { 1, 1, 1 }));
        }

        [Fact]
        public void MalformedAddressIsSkippedAndTheRestSaved()
        {
            const string AddressPath = "/Configuration/_x0031_/_x0032_/_x0032_";
            _device.AddParameter(new byte[] { 1, 2, 2 }, Embedded(1, 2, 2, 12, 4, 0, null), new byte[] { 192, 168, 1, 10 });
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port));
            XmlDocument doc = Load(configurator.GetConfiguration());
            Assert.Equal("192.168.1.10", doc.SelectSingleNode(AddressPath).InnerText);
            // "10.0.7" has only three parts. The address is expected to be skipped, while the port
            // edit in the same save still goes through and the save still returns true.
            doc.SelectSingleNode(AddressPath).InnerText = "10.0.7";
            doc.SelectSingleNode(PortPath).InnerText = "8080";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));

            // 8080 is 0x1F90, stored big-endian. The address keeps its original four bytes.
            Assert.Equal(new byte[] { 0x1F, 0x90 }, _device.GetValue(new byte[] { 1, 1, 1 }));
            Assert.Equal(new byte[] { 192, 168, 1, 10 }, _device.GetValue(new byte[] { 1, 2, 2 }));
        }

        /// <summary>
        /// This mapper returns its input unchanged but sets LastError, and that alone is expected
        /// to make SaveConfiguration fail.
        /// </summary>
        private class RefusingUnmapper : SchemaMapperBase
        {
            public override string UnmapDefaultSchema(string sourceXml)
            {
                LastError = "Die XML Konfiguration konnte nicht verarbeitet werden";
                return sourceXml;
            }
        }

        [Fact]
        public void FailedUnmappingWritesNothing()
        {
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port));
            XmlDocument doc = Load(configurator.GetConfiguration());
            doc.SelectSingleNode(PortPath).InnerText = "8080";
            // The mapper is swapped in after the read, so only the save passes through it.
            configurator.SchemaMapper = new RefusingUnmapper();

            Assert.False(configurator.SaveConfiguration(doc.OuterXml));

            // The mapper's LastError text surfaces in ErrorList, and the port still holds {0,80}.
            Assert.Contains("Die XML Konfiguration konnte nicht verarbeitet werden", configurator.ErrorList);
            Assert.Equal(new byte[] { 0, 80 }, _device.GetValue(new byte[] { 1, 1, 1 }));
        }

        [Fact]
        public void FunlineConfiguratorOnTcpGoesStraightToNtg()
        {
            // The Funline variant on a TCP device writes the port directly. The absence of
            // ChangetoBinaryMode among the received commands shows it sent no mode switch first.
            EmbeddedFunlineConfigurator configurator = Configurator<EmbeddedFunlineConfigurator>(TcpDevice(_device.Port));

            XmlDocument doc = Load(configurator.GetConfiguration());
            doc.SelectSingleNode(PortPath).InnerText = "81";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));
            Assert.Equal(new byte[] { 0, 81 }, _device.GetValue(new byte[] { 1, 1, 1 }));
            Assert.DoesNotContain(_device.Received, c => c.Code == (ushort)CommandCodes.ChangetoBinaryMode);
        }

        [Fact]
        public void SchemaFileIsAppliedWhenTheDeviceRequiresIt()
        {
            // A unique temporary file keeps runs apart; the finally block deletes it even when an
            // assertion fails.
            string schemaFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(schemaFile, "<Configuration TEXT=\"Terminal\"><DAT1/><DAT2/><DAT3/><_x0031_ TEXT=\"Allgemein\"/></Configuration>");
            try
            {
                Device device = TcpDevice(_device.Port);
                // With RequiresSchema set and SchemaName pointing at the file, GetConfiguration
                // merges that file through the EmbeddedSchemaMapper. The TEXT values asserted
                // below come from the file.
                device.RequiresSchema = true;
                device.SchemaName = schemaFile;
                EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(device);
                configurator.SchemaMapper = new EmbeddedSchemaMapper();

                XmlDocument doc = Load(configurator.GetConfiguration());

                // An empty ErrorList shows the schema was found and applied without complaint.
                Assert.Empty(configurator.ErrorList);
                Assert.Equal("Terminal", doc.DocumentElement.GetAttribute("TEXT"));
                Assert.Equal("Allgemein", ((XmlElement)doc.SelectSingleNode("/Configuration/_x0031_")).GetAttribute("TEXT"));
            }
            finally
            {
                File.Delete(schemaFile);
            }
        }

        [Fact]
        public void ClockIsSetAndReadBack()
        {
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port));
            DateTime time = new DateTime(2027, 2, 28, 23, 59, 58);

            Assert.True(configurator.SetDeviceDateTime(time));

            Assert.Equal(time, _device.Clock);
            Assert.Equal(time, configurator.GetDeviceDateTime());
        }

        [Fact]
        public void ResetIsAcceptedOrRefused()
        {
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port));
            _device.Answer(new NTGCommand((ushort)NTGCommands.SET_CONFIGURATION_PARAMETER, new byte[] { 1, 2, 1, 1, 9 }));

            // After an accepted reset, {1,2,1} is expected to hold its seeded 5.
            Assert.True(configurator.ResetDevice());
            Assert.Equal(new byte[] { 5 }, _device.GetValue(new byte[] { 1, 2, 1 }));

            _device.ResetStatus = 3;
            Assert.False(configurator.ResetDevice());
            Assert.Contains("The device rejected the reset request.", configurator.ErrorList);
        }

        [Fact]
        public void NoDeviceGivesEmptyResultsAndErrors()
        {
            // The port is captured before disposing, so the configurator targets a port with
            // nothing listening.
            int port = _device.Port;
            _device.Dispose();
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(port));

            // Every operation fails softly, with an empty string, false or DateTime.MinValue, and
            // the open failure is recorded in ErrorList rather than thrown.
            Assert.Equal(string.Empty, configurator.GetConfiguration());
            Assert.Contains("The connection to the device could not be opened", configurator.ErrorList);
            Assert.False(configurator.SaveConfiguration("<Configuration/>"));
            Assert.False(configurator.SetDeviceDateTime(DateTime.Now));
            Assert.Equal(DateTime.MinValue, configurator.GetDeviceDateTime());
            Assert.False(configurator.ResetDevice());
        }

        [Fact]
        public void UnansweredReadClosesTheConnection()
        {
            // A null reply leaves the parameter read unanswered. GetConfiguration is expected to
            // throw IOException, log the read failure and still release its connection.
            _device.AddReply((ushort)NTGCommands.GET_CONFIGURATION_PARAMETER, null);
            EmbeddedConfigurator configurator = Configurator<EmbeddedConfigurator>(TcpDevice(_device.Port));

            Assert.Throws<IOException>(() => configurator.GetConfiguration());

            Assert.Contains("Could not read the configuration parameters from the device", configurator.ErrorList);
            SpinWait.SpinUntil(() => _device.OpenConnections == 0, 2000);
            Assert.Equal(0, _device.OpenConnections);
        }
    }
}
