using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.DeviceConfiguration.Schema;
using LORRIVEX.Comms.Devices.NTG;
using LORRIVEX.Comms.Devices.StandIns;
using Xunit;
using static LORRIVEX.Comms.DeviceConfiguration.Tests.NtgRecords;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class NTGConfiguratorTests : IDisposable
    {
        /// <summary>
        /// Two-byte group ids. NtgAddress prefixes them with their length, so Port in Network is
        /// addressed as {2, 1, 1, 1}.
        /// </summary>
        private static readonly byte[] Network = { 1, 1 }, Time = { 1, 2 };
        private static readonly CultureInfo DeAt = CultureInfo.GetCultureInfo("de-AT");
        /// <summary>
        /// Base for day-count dates: the Date parameter stores a number of days after it.
        /// </summary>
        private static readonly DateTime DaysBase = new DateTime(2001, 1, 1);

        private readonly NTGDeviceStandIn _device = new NTGDeviceStandIn();

        public NTGConfiguratorTests()
        {
            // Group id {1} is named Configuration and is the XML root, so its parameter Id becomes
            // a direct child of the root element.
            _device.Groups.Add(Group(new byte[] { 1 }, "Configuration"));
            _device.Groups.Add(Group(Network, "Network"));
            _device.Groups.Add(Group(Time, "Time"));
            _device.AddParameter(NtgAddress(new byte[] { 1 }, 9), Ntg(new byte[] { 1 }, 9, 1, 1, Name, "Id"), new byte[] { 1 });
            // Port is type 2 with two bytes, read big-endian, so {0, 80} shows as 80, and 8080 is
            // written as {0x1F, 0x90} (0x1F * 256 + 0x90 = 8080).
            _device.AddParameter(NtgAddress(Network, 1), Ntg(Network, 1, 2, 2, Name, "Port"), new byte[] { 0, 80 });
            // Address is type 12 with six bytes. Only the first four appear in the text, and a
            // save keeps the last two bytes {1, 0xBB} as they were.
            _device.AddParameter(NtgAddress(Network, 2), Ntg(Network, 2, 12, 6, Name, "Address"), new byte[] { 0xC0, 0xA8, 1, 10, 1, 0xBB });
            // Timeout carries NotSetYet and the default limit {0, 10}. The device holds {0, 0},
            // yet the XML shows 10 both as text and as DEFAULTVALUE.
            _device.AddParameter(NtgAddress(Network, 3), Ntg(Network, 3, 2, 2, Name | Default | NotSetYet, "Timeout", new byte[] { 0, 10 }), new byte[] { 0, 0 });
            // Date is type 9 with four bytes holding a day count, here 0x2328 = 35 * 256 + 40 =
            // 9000 days after DaysBase.
            _device.AddParameter(NtgAddress(Time, 1), Ntg(Time, 1, 9, 4, Name, "Date"), new byte[] { 0, 0, 0x23, 0x28 });
            // Mode is type 11 with no fixed width. Its value is a two-byte index (1), a length
            // byte 5 matching the five characters of A#B#C, then that list. The XML shows B, the
            // entry at index 1, with A#B#C as VALUESLIST.
            _device.AddParameter(NtgAddress(Time, 2), Ntg(Time, 2, 11, 0, Name, "Mode"), new byte[] { 0, 1, 5 }.Concat("A#B#C".Select(c => (byte)c)).ToArray());
            // Level is ReadOnly, so a save neither sends it nor changes it.
            _device.AddParameter(NtgAddress(Time, 3), Ntg(Time, 3, 1, 1, Name | ReadOnly, "Level"), new byte[] { 3 });
        }

        public void Dispose()
        {
            _device.Dispose();
            // Without this reset, the static flag would carry into later tests and add SECURITY
            // attributes to their XML.
            NTGConfigurator.CompatibilityMode = false;
        }

        private static XmlElement Field(XmlDocument doc, string path)
        {
            return (XmlElement)doc.SelectSingleNode("/Configuration/" + path);
        }

        [Fact]
        public void GroupTreeIsBuiltAndMapped()
        {
            // Since is type 8 with 19 bytes of ISO 8601 date text; the check below expects it
            // re-formatted with the de-AT general pattern.
            _device.AddParameter(NtgAddress(Time, 4), Ntg(Time, 4, 8, 19, Name, "Since"), "2026-05-04T03:02:01".Select(c => (byte)c).ToArray());
            // Lines is type 15 with no fixed width. Its text L1#L2 comes back unchanged, and its
            // default byte 'x' becomes DEFAULTVALUE.
            _device.AddParameter(NtgAddress(Time, 5), Ntg(Time, 5, 15, 0, Name | Default, "Lines", new byte[] { (byte)'x' }), "L1#L2".Select(c => (byte)c).ToArray());
            NTGConfigurator configurator = Configurator<NTGConfigurator>(TcpDevice(_device.Port));
            // SchemaMapperBase replaces the DefaultSchemaMapper the helper set. The XML checked
            // below therefore keeps only the device's own attributes and, outside compatibility
            // mode, has no SECURITY.
            configurator.SchemaMapper = new SchemaMapperBase();

            XmlDocument doc = Load(configurator.GetConfiguration());

            Assert.Empty(configurator.ErrorList);
            // Groups come first, here Network then Time, and the root group's parameter Id follows
            // them.
            Assert.Equal(new[] { "Network", "Time", "Id" }, doc.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            Assert.Equal("GROUP", Field(doc, "Network").GetAttribute("TYPE"));
            // An ID is the last id byte as text, XML-encoded because a name cannot start with a
            // digit: group {1, 2} gives 2, and item 1 gives 1.
            Assert.Equal("_x0032_", Field(doc, "Time").GetAttribute("ID"));
            XmlElement port = Field(doc, "Network/Port");
            Assert.Equal("_x0031_", port.GetAttribute("ID"));
            Assert.Equal("FIELD", port.GetAttribute("TYPE"));
            // Comes from the help id 7 that NtgRecords.Ntg writes into every record.
            Assert.Equal("7", port.GetAttribute("HELPID"));
            Assert.Equal("UINTEGER", port.GetAttribute("DATATYPE"));
            // With neither Min nor Max set, the limits span the full range of two unsigned bytes,
            // 0 to 65535.
            Assert.Equal("0", port.GetAttribute("MINVALUE"));
            Assert.Equal("65535", port.GetAttribute("MAXVALUE"));
            Assert.Equal("80", port.InnerText);
            Assert.False(port.HasAttribute("SECURITY"));
            Assert.Equal("10", Field(doc, "Network/Timeout").InnerText);
            Assert.Equal("10", Field(doc, "Network/Timeout").GetAttribute("DEFAULTVALUE"));
            Assert.Equal("192.168.1.10", Field(doc, "Network/Address").InnerText);
            Assert.Equal("IPADDRESS", Field(doc, "Network/Address").GetAttribute("DATATYPE"));
            // The expected text is built with the same culture and pattern, so the check holds
            // whatever de-AT's G pattern looks like.
            Assert.Equal(DaysBase.AddDays(9000).ToString("G", DeAt), Field(doc, "Time/Date").InnerText);
            Assert.Equal("DATETIME", Field(doc, "Time/Date").GetAttribute("DATATYPE"));
            XmlElement mode = Field(doc, "Time/Mode");
            Assert.Equal("TEXT", mode.GetAttribute("DATATYPE"));
            Assert.Equal("A#B#C", mode.GetAttribute("VALUESLIST"));
            Assert.Equal("B", mode.InnerText);
            Assert.Equal("true", Field(doc, "Time/Level").GetAttribute("READONLY"));
            Assert.Equal(new DateTime(2026, 5, 4, 3, 2, 1).ToString("G", DeAt), Field(doc, "Time/Since").InnerText);
            Assert.Equal("DATETIME", Field(doc, "Time/Since").GetAttribute("DATATYPE"));
            Assert.Equal("L1#L2", Field(doc, "Time/Lines").InnerText);
            Assert.Equal("x", Field(doc, "Time/Lines").GetAttribute("DEFAULTVALUE"));

            // The same configurator is read again with the static flag on; this time SECURITY
            // appears on the root, on groups and on fields.
            NTGConfigurator.CompatibilityMode = true;
            doc = Load(configurator.GetConfiguration());

            Assert.Equal(NTGConfigurator.ReadOnlySecurity, doc.DocumentElement.GetAttribute("SECURITY"));
            Assert.Equal(NTGConfigurator.ReadOnlySecurity, Field(doc, "Network").GetAttribute("SECURITY"));
            Assert.Equal(NTGConfigurator.TotalSecurity, Field(doc, "Network/Port").GetAttribute("SECURITY"));
        }

        [Fact]
        public void ChangedValuesAreSaved()
        {
            NTGConfigurator configurator = Configurator<NTGConfigurator>(TcpDevice(_device.Port));
            XmlDocument doc = Load(configurator.GetConfiguration());
            DateTime date = new DateTime(2026, 12, 24);
            Field(doc, "Network/Port").InnerText = "8080";
            Field(doc, "Network/Address").InnerText = "10.0.0.7";
            Field(doc, "Time/Date").InnerText = date.ToString("G", DeAt);
            Field(doc, "Time/Mode").InnerText = "C";
            // Level is read-only: the edit to 4 is dropped, as the read-back of 3 below shows.
            Field(doc, "Time/Level").InnerText = "4";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));

            // Each sent record starts with the NtgAddress prefix, so r[2] is the second group-id
            // byte (1 for Network, 2 for Time) and r[3] is the item id.
            byte[][] sent = _device.Received.Where(c => c.Code == (ushort)NTGCommands.SET_CONFIGURATION_PARAMETER).Select(c => c.Data).ToArray();
            // Timeout is in the sent set even though the test leaves its text at the default 10,
            // while the device held {0, 0}.
            Assert.Equal(new[] { 1, 2, 3 }, sent.Where(r => r[2] == 1).Select(r => (int)r[3]).OrderBy(i => i));
            // Level, item 3 of Time and the read-only parameter, is not sent.
            Assert.Equal(new[] { 1, 2 }, sent.Where(r => r[2] == 2).Select(r => (int)r[3]).OrderBy(i => i));
            Assert.Equal(new byte[] { 0x1F, 0x90 }, _device.GetValue(NtgAddress(Network, 1)));
            Assert.Equal(new byte[] { 10, 0, 0, 7, 1, 0xBB }, _device.GetValue(NtgAddress(Network, 2)));

            doc = Load(Configurator<NTGConfigurator>(TcpDevice(_device.Port)).GetConfiguration());
            Assert.Equal("8080", Field(doc, "Network/Port").InnerText);
            Assert.Equal("10.0.0.7", Field(doc, "Network/Address").InnerText);
            Assert.Equal(date.ToString("G", DeAt), Field(doc, "Time/Date").InnerText);
            Assert.Equal("C", Field(doc, "Time/Mode").InnerText);
            Assert.Equal("3", Field(doc, "Time/Level").InnerText);
        }

        [Fact]
        public void UnchangedAddressIsNotSent()
        {
            NTGConfigurator configurator = Configurator<NTGConfigurator>(TcpDevice(_device.Port));
            XmlDocument doc = Load(configurator.GetConfiguration());
            Field(doc, "Network/Port").InnerText = "8080";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));

            Assert.Equal(new byte[] { 0x1F, 0x90 }, _device.GetValue(NtgAddress(Network, 1)));
            // The first four bytes of the set data are the NtgAddress prefix, here {2, 1, 1, 2}
            // for Address, whose text was not edited.
            Assert.DoesNotContain(_device.Received, c => c.Code == (ushort)NTGCommands.SET_CONFIGURATION_PARAMETER && c.Data.Take(4).SequenceEqual(NtgAddress(Network, 2)));
            Assert.Equal(new byte[] { 0xC0, 0xA8, 1, 10, 1, 0xBB }, _device.GetValue(NtgAddress(Network, 2)));
        }

        [Fact]
        public void ShorterTextIsStoredInItsFixedWidth()
        {
            // Host is type 6 with a fixed width of 10 bytes, which its ten-character start value
            // fills completely.
            _device.AddParameter(NtgAddress(Network, 4), Ntg(Network, 4, 6, 10, Name, "Host"), "lrx-term01".Select(c => (byte)c).ToArray());
            NTGConfigurator configurator = Configurator<NTGConfigurator>(TcpDevice(_device.Port));
            XmlDocument doc = Load(configurator.GetConfiguration());
            Field(doc, "Network/Host").InnerText = "gate7";

            Assert.True(configurator.SaveConfiguration(doc.OuterXml));

            // The shorter text is padded with zero bytes to the width of 10: five characters, then
            // five NULs.
            Assert.Equal("gate7\0\0\0\0\0".Select(c => (byte)c), _device.GetValue(NtgAddress(Network, 4)));
            configurator = Configurator<NTGConfigurator>(TcpDevice(_device.Port));
            // Reading back drops the padding and logs no error.
            Assert.Equal("gate7", Field(Load(configurator.GetConfiguration()), "Network/Host").InnerText);
            Assert.Empty(configurator.ErrorList);
        }

        [Fact]
        public void ClockResetAndProtocolSwitchOverTcp()
        {
            NTGConfigurator configurator = Configurator<NTGConfigurator>(TcpDevice(_device.Port));
            DateTime time = new DateTime(2027, 7, 1, 6, 5, 4);

            // Over TCP the switch changes nothing, so ProtocolWasChanged stays false and the clock
            // and reset calls run directly.
            using (NTGProtocolSwitch protocolSwitch = new NTGProtocolSwitch(configurator))
            {
                Assert.False(protocolSwitch.ProtocolWasChanged);
                Assert.True(configurator.SetDeviceDateTime(time));
                Assert.Equal(time, configurator.GetDeviceDateTime());
                Assert.True(configurator.ResetDevice());
            }

            // The call after the block still reaches the device, and status 1 makes ResetDevice
            // return false.
            _device.ResetStatus = 1;
            Assert.False(configurator.ResetDevice());
            // ChangetoBinaryMode is never sent over TCP, either inside the switch block or after
            // it.
            Assert.DoesNotContain(_device.Received, c => c.Code == (ushort)CommandCodes.ChangetoBinaryMode);
        }

        [Fact]
        public void NoDeviceGivesEmptyResultsAndErrors()
        {
            // The port number is kept before disposal so the configurator dials a port that has
            // been closed.
            int port = _device.Port;
            _device.Dispose();
            NTGConfigurator configurator = Configurator<NTGConfigurator>(TcpDevice(port));

            // A failed connection yields an empty string instead of XML and adds the message to
            // ErrorList; saving then returns false.
            Assert.Equal(string.Empty, configurator.GetConfiguration());
            Assert.Contains("The connection to the device could not be opened", configurator.ErrorList);
            Assert.False(configurator.SaveConfiguration("<Configuration/>"));
        }
    }
}
