// Stand-in for a time server (SNTP), another machine: answers each request on 127.0.0.1 with the
// time its creator gives.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LORRIVEX.Comms.Devices.StandIns
{
    public class SntpServerStandIn : IDisposable
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly UdpClient _server;

        /// <summary>The UTC time sent as the transmit timestamp.</summary>
        public DateTime Time { get; set; }

        public int Port { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1 at port, or at a free port for 0.
        /// </summary>
        public SntpServerStandIn(DateTime time, int port = 0)
        {
            Time = time;
            _server = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)_server.Client.LocalEndPoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    IPEndPoint client = null;
                    byte[] request = _server.Receive(ref client);
                    if (request.Length < 48)
                        continue;
                    byte[] answer = new byte[48];
                    answer[0] = 0x1C; // version 3, server mode
                    answer[1] = 1;    // stratum
                    TimeSpan sinceEpoch = Time - Epoch;
                    ulong seconds = (ulong)sinceEpoch.Ticks / TimeSpan.TicksPerSecond;
                    ulong fraction = ((ulong)sinceEpoch.Ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond;
                    for (int i = 0; i < 4; i++)
                    {
                        answer[40 + i] = (byte)(seconds >> (24 - 8 * i));
                        answer[44 + i] = (byte)(fraction >> (24 - 8 * i));
                    }
                    Array.Copy(request, 40, answer, 24, 8); // originate timestamp
                    _server.Send(answer, answer.Length, client);
                }
            }
            catch (Exception)
            {
                // the server was closed
            }
        }

        public void Dispose()
        {
            _server.Close();
        }
    }
}
