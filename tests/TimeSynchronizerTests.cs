/*
 * Tests how TimeSynchronizer chooses the current time and the UDP and TCP sync signals it sends.
 * Each test instance binds a UdpClient to a free loopback port and points the synchronizer's
 * UDPPort and target list at it. It then decodes the packets that arrive. A fixed CustomTime lets
 * the packet contents be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LORRIVEX.Comms.Devices.StandIns;
using Xunit;
using Synchronizer = LORRIVEX.Comms.DeviceConfiguration.TimeSynchronizer.TimeSynchronizer;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class TimeSynchronizerTests : IDisposable
    {
        private static readonly DateTime Time = new DateTime(2027, 6, 30, 22, 15, 30);
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which UdpSynchronizer reads back.
        /// </summary>
        private readonly UdpClient _receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public TimeSynchronizerTests()
        {
            // broadcasts go to this machine only
            Environment.SetEnvironmentVariable("LORRIVEX_UDP_BROADCAST_ADDRESS", "127.0.0.1");
            _receiver.Client.ReceiveTimeout = 2000;
        }

        public void Dispose()
        {
            _receiver.Close();
        }

        private Synchronizer UdpSynchronizer(Synchronizer.UDPModes mode, bool utc)
        {
            // CustomTime fixes the time each packet carries.
            Synchronizer synchronizer = new Synchronizer { CustomTime = Time, UDPMode = mode, UTCModeEnabled = utc, TimeServerTimeout = 100 };
            synchronizer.UDPPort = ((IPEndPoint)_receiver.Client.LocalEndPoint).Port;
            synchronizer.Targets.Add(IPAddress.Loopback);
            return synchronizer;
        }

        /// <summary>The packets received, as (utc flag, time).</summary>
        private List<Tuple<bool, DateTime>> Receive(int count)
        {
            List<Tuple<bool, DateTime>> packets = new List<Tuple<bool, DateTime>>();
            for (int i = 0; i < count; i++)
            {
                IPEndPoint sender = null;
                byte[] p = _receiver.Receive(ref sender);
                // Packet layout: 'T', then a flag byte whose lowest bit is the UTC flag, a
                // big-endian two-byte year, then month, day, hour, minute and second.
                Assert.Equal((byte)'T', p[0]);
                packets.Add(Tuple.Create((p[1] & 1) == 1, new DateTime((p[2] << 8) | p[3], p[4], p[5], p[6], p[7], p[8])));
            }
            // A short timeout followed by the expected SocketException proves no further packet
            // arrived; the long timeout is then restored.
            _receiver.Client.ReceiveTimeout = 300;
            Assert.Throws<SocketException>(() => { IPEndPoint sender = null; _receiver.Receive(ref sender); });
            _receiver.Client.ReceiveTimeout = 2000;
            return packets;
        }

        [Fact]
        public void CurrentTimeComesFromCustomTimeTimeServerOrLocalClock()
        {
            DateTime serverTime = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            using (SntpServerStandIn server = new SntpServerStandIn(serverTime))
            {
                Synchronizer synchronizer = new Synchronizer { TimeServer = "127.0.0.1", TimeServerPort = server.Port, TimeServerTimeout = 500 };

                // UTC mode is on unless switched off, so the server's time comes back unconverted.
                Assert.Equal(serverTime, synchronizer.GetCurrentTime());
                synchronizer.UTCModeEnabled = false;
                Assert.Equal(serverTime.ToLocalTime(), synchronizer.GetCurrentTime());
                synchronizer.CustomTime = Time;
                // A CustomTime takes precedence over the time server.
                Assert.Equal(Time, synchronizer.GetCurrentTime());

                // MinValue clears the custom time again.
                synchronizer.CustomTime = DateTime.MinValue;
                synchronizer.TimeServer = "no such server!";
                // An unresolvable server name falls back to the local clock; the one-minute window
                // covers the time spent on the failed lookup.
                Assert.True(Math.Abs((synchronizer.GetCurrentTime() - DateTime.Now).TotalMinutes) < 1);
                synchronizer.TimeServer = "127.0.0.1";
                server.Dispose();
                // A stopped server falls back to the local clock as well.
                Assert.True(Math.Abs((synchronizer.GetCurrentTime() - DateTime.Now).TotalMinutes) < 1);
            }
        }

        [Fact]
        public void SyncSignalGoesToTheTargetsAndTheBroadcastAddress()
        {
            // LIST sends only to the targets, so exactly one packet arrives, with the UTC flag
            // set.
            UdpSynchronizer(Synchronizer.UDPModes.LIST, true).GenerateSyncSignal();
            Assert.Equal(new[] { Tuple.Create(true, Time) }, Receive(1));

            // BROADCAST sends to the broadcast address, which the constructor points at loopback.
            UdpSynchronizer(Synchronizer.UDPModes.BROADCAST, false).GenerateSyncSignal();
            Assert.Equal(new[] { Tuple.Create(false, Time) }, Receive(1));

            // HYBRID with an extra address produces two packets here.
            UdpSynchronizer(Synchronizer.UDPModes.HYBRID, false).GenerateSyncSignal(IPAddress.Loopback);
            Assert.Equal(new[] { Tuple.Create(false, Time), Tuple.Create(false, Time) }, Receive(2));
        }

        [Fact]
        public void TcpSyncSetsTheClockOfEachTargetInListModeOnly()
        {
            using (NTGDeviceStandIn device = new NTGDeviceStandIn(8208))
            {
                Synchronizer synchronizer = UdpSynchronizer(Synchronizer.UDPModes.BROADCAST, true);
                synchronizer.UseTcpIpProtocol = true;

                synchronizer.GenerateSyncSignal();
                // In BROADCAST mode no TCP command reaches the device.
                Assert.Empty(device.Received);

                synchronizer.UDPMode = Synchronizer.UDPModes.LIST;
                synchronizer.GenerateSyncSignal();
                // In LIST mode the device clock is set to the custom time.
                Assert.Equal(Time, device.Clock);
            }
        }
    }
}
