using System;
using System.Diagnostics;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.Devices.StandIns;
using Xunit;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class ConfigManagerClientTests : IDisposable
    {
        private const string KeySetting = "LORRIVEX_CONFIGMANAGER_KEY";

        private readonly ConfigManagerStandIn _plugIn = new ConfigManagerStandIn { ConfigurationXml = "<Configuration><Port>80</Port></Configuration>" };

        public ConfigManagerClientTests()
        {
            Environment.SetEnvironmentVariable(KeySetting, _plugIn.Key);
        }

        public void Dispose()
        {
            _plugIn.Dispose();
        }

        private static ConfigManagerClient Client(int port)
        {
            return new ConfigManagerClient(new CommunicationOptionsTCP { PortNumber = port }, 2000);
        }

        [Fact]
        public void ConfigurationIsReadAndSaved()
        {
            ConfigManagerClient client = Client(_plugIn.Port);

            Assert.Equal("<Configuration><Port>80</Port></Configuration>", client.GetConfiguration());
            Assert.True(client.SaveConfiguration("<Configuration><Port>8080</Port></Configuration>"));
            Assert.Equal("<Configuration><Port>8080</Port></Configuration>", client.GetConfiguration());
        }

        [Fact]
        public void DateTimeIsSetAndReadBack()
        {
            ConfigManagerClient client = Client(_plugIn.Port);
            DateTime time = new DateTime(2027, 3, 14, 15, 9, 26);

            Assert.True(client.SetDateTime(time));
            Assert.Equal(time, _plugIn.DateTime);
            Assert.Equal(time, client.GetDateTime());

            _plugIn.SendsDateTime = false;
            Assert.Equal(DateTime.MinValue, client.GetDateTime());
        }

        [Fact]
        public void HandshakeTakesTheKeyFromTheSetting()
        {
            // Changing the key on both sides together still succeeds, and clearing the variable
            // makes the handshake fail, so the key is taken from the setting and not fixed in the
            // client.
            _plugIn.Key = "another key";
            Environment.SetEnvironmentVariable(KeySetting, "another key");
            Assert.True(Client(_plugIn.Port).SetDateTime(new DateTime(2027, 1, 2)));

            Environment.SetEnvironmentVariable(KeySetting, null);
            Assert.False(Client(_plugIn.Port).SetDateTime(new DateTime(2027, 1, 2)));
        }

        [Fact]
        public void RefusedHandshakeGivesNothing()
        {
            _plugIn.Key = "another key";
            ConfigManagerClient client = Client(_plugIn.Port);

            Assert.False(client.SetDateTime(DateTime.Now));
            Assert.Equal(DateTime.MinValue, client.GetDateTime());
            Assert.Equal(string.Empty, client.GetConfiguration());
            Assert.False(client.SaveConfiguration("<Configuration />"));
            Assert.Equal("<Configuration><Port>80</Port></Configuration>", _plugIn.ConfigurationXml);
        }

        [Fact]
        public void NothingListeningGivesFalseWithinTheTimeout()
        {
            int port = _plugIn.Port;
            _plugIn.Dispose();
            ConfigManagerClient client = Client(port);
            Stopwatch watch = Stopwatch.StartNew();

            Assert.False(client.SetDateTime(DateTime.Now));
            Assert.False(client.SaveConfiguration("<Configuration />"));
            Assert.Equal(string.Empty, client.GetConfiguration());

            Assert.True(watch.ElapsedMilliseconds < 6000);
        }
    }
}
