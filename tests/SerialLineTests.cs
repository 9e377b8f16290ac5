/*
 * Runs the Funline and NTG configurators over RS232 and RS485 against an NTGDeviceStandIn that
 * serves a serial line. The constructor sets an environment variable named after port 41, the port
 * every test device is given, to the value ServeSerialLine returns. The tests check the values
 * read and written. They also check whether the terminal is left in NTG mode, or waiting for its
 * host, afterwards.
 */
using System;
using System.Threading;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.Devices.StandIns;
using Xunit;
using static LORRIVEX.Comms.DeviceConfiguration.Tests.NtgRecords;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class SerialLineTests : IDisposable
    {
        private const uint PortNumber = 41;
        /// <summary>
        /// Three nested encoded names of 1 for group 1, subgroup 1 and item 1, the address {1, 1,
        /// 1} of the Embedded record.
        /// </summary>
        private const string PortPath = "/Configuration/_x0031_/_x0031_/_x0031_";
        private readonly NTGDeviceStandIn _terminal = new NTGDeviceStandIn();

        public SerialLineTests()
        {
            Environment.SetEnvironmentVariable("LORRIVEX_SERIAL_PORT_" + PortNumber, _terminal.ServeSerialLine());
        }

        public void Dispose()
        {
            _terminal.Dispose();
        }

        private static Device SerialDevice(Device.CommunicationModes mode)
        {
            Device device = new Device { CommunicationMode = mode };
            // CommunicationOptionsRS485 is assignable to the RS232 options type, so both modes
            // share this set-up and differ only in the class created.
            CommunicationOptionsRS232 options = mode == Device.CommunicationModes.RS485 ? new CommunicationOptionsRS485() : new CommunicationOptionsRS232();
            options.PortNumber = PortNumber;
            device.CommunicationOptions.Add(options);
            return device;
        }

        [Theory]
        [InlineData(Device.CommunicationModes.RS232)]
        [InlineData(Device.CommunicationModes.RS485)]
        public void FunlineConfiguratorSwitchesToNtgAndBack(Device.CommunicationModes mode)
        {
            _terminal.AddParameter(new byte[] { 1, 1, 1 }, Embedded(1, 1, 1, 2, 2, Name, "Port"), new byte[] { 0, 80 });
            EmbeddedFunlineConfigurator configurator = Configurator<EmbeddedFunlineConfigurator>(SerialDevice(mode));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(configurator.GetConfiguration());
            Assert.Equal("80", doc.SelectSingleNode(PortPath).InnerText);
            // The terminal is out of NTG mode once the read has finished.
            Assert.False(_terminal.InNtgMode);

            doc.SelectSingleNode(PortPath).InnerText = "8080";
            Assert.True(configurator.SaveConfiguration(doc.OuterXml));
            // 8080 is stored big-endian as {0x1F, 0x90}.
            Assert.Equal(new byte[] { 0x1F, 0x90 }, _terminal.GetValue(new byte[] { 1, 1, 1 }));
            Assert.False(_terminal.InNtgMode);
            // After the save the terminal is left waiting for its host, not in NTG mode.
            Assert.True(_terminal.WaitingForHost);
        }

        [Fact]
        public void TerminalThatNeverSwitchesIsNeitherReadNorWritten()
        {
            // When the protocol switch gets no answer, the configurator stops before any read or
            // write.
            _terminal.AnswersProtocolSwitch = false;
            EmbeddedFunlineConfigurator configurator = Configurator<EmbeddedFunlineConfigurator>(SerialDevice(Device.CommunicationModes.RS232));

            Assert.Equal(string.Empty, configurator.GetConfiguration());
            Assert.False(configurator.SaveConfiguration("<Configuration><_x0031_><_x0031_><_x0031_ TYPE=\"FIELD\">1</_x0031_></_x0031_></_x0031_></Configuration>"));
            // The terminal records no command at all.
            Assert.Empty(_terminal.Received);
        }

        [Fact]
        public void ProtocolSwitchRestoresMasterMode()
        {
            _terminal.Groups.Add(Group(new byte[] { 1 }, "Configuration"));
            _terminal.AddParameter(NtgAddress(new byte[] { 1 }, 2), Ntg(new byte[] { 1 }, 2, 1, 1, Name, "Level"), new byte[] { 5 });
            NTGConfigurator configurator = Configurator<NTGConfigurator>(SerialDevice(Device.CommunicationModes.RS232));
            string xml;

            using (NTGProtocolSwitch protocolSwitch = new NTGProtocolSwitch(configurator))
            {
                // Over a serial line the switch does change the protocol, unlike the TCP case.
                Assert.True(protocolSwitch.ProtocolWasChanged);
                Assert.True(_terminal.InNtgMode);
                xml = configurator.GetConfiguration();
            }

            Assert.Contains("<Level", xml);
            // Disposing the switch has taken the terminal out of NTG mode.
            Assert.False(_terminal.InNtgMode);
            // the terminal reads the line on its own thread
            SpinWait.SpinUntil(() => !_terminal.WaitingForHost, 2000);
            // SpinUntil returns false after 2000 ms without throwing, so this assertion is what
            // fails if the terminal stays in the waiting state.
            Assert.False(_terminal.WaitingForHost);
        }
    }
}
