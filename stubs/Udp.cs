// Stands in for the maker's LORRIVEX.Utils.UDP library: a plain SNTP client and the UDP sender of
// time synchronization packets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace LORRIVEX.Utils.UDP
{
    /// <summary>
    /// Asks a time server for the time with one SNTP request.
    /// </summary>
    public class NTPClient
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string _host;

        public int TimeServerPort { get; set; } = 123;
        /// <summary>Milliseconds to wait for the answer.</summary>
        public int TimeServerTimeout { get; set; } = 5000;
        /// <summary>The server's transmit time.</summary>
        public DateTime ReceiveTimestampUTC { get; private set; }

        public DateTime ReceiveTimestamp
        {
            get { return ReceiveTimestampUTC.ToLocalTime(); }
        }

        public NTPClient(string host)
        {
            _host = host;
        }

        /// <summary>
        /// Sends the request and reads the answer; throws a SocketException when none comes.
        /// updateLocalTime sets this machine's clock to the time received.
        /// </summary>
        public void Connect(bool updateLocalTime)
        {
            byte[] packet = new byte[48];
            packet[0] = 0x1B; // version 3, client mode
            using (UdpClient client = new UdpClient(AddressFamily.InterNetwork))
            {
                client.Client.ReceiveTimeout = TimeServerTimeout;
                client.Send(packet, packet.Length, new IPEndPoint(DNSResolver.GetHostEntryIP4(_host), TimeServerPort));
                IPEndPoint remote = null;
                byte[] answer = client.Receive(ref remote);
                if (answer.Length < 48)
                    throw new FormatException("the time server's answer is too short");
                ulong seconds = ((ulong)answer[40] << 24) | ((ulong)answer[41] << 16) | ((ulong)answer[42] << 8) | answer[43];
                ulong fraction = ((ulong)answer[44] << 24) | ((ulong)answer[45] << 16) | ((ulong)answer[46] << 8) | answer[47];
                ReceiveTimestampUTC = Epoch.AddSeconds(seconds).AddTicks((long)(fraction * TimeSpan.TicksPerSecond >> 32));
            }
            if (updateLocalTime)
                SetSystemClock(ReceiveTimestampUTC);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TimeSpec
        {
            public long Seconds;
            public long Nanoseconds;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int clock_settime(int clockId, ref TimeSpec time);

        private static void SetSystemClock(DateTime utc)
        {
            TimeSpan sinceUnix = utc - DateTime.UnixEpoch;
            TimeSpec time = new TimeSpec { Seconds = (long)sinceUnix.TotalSeconds, Nanoseconds = sinceUnix.Ticks % TimeSpan.TicksPerSecond * 100 };
            if (clock_settime(0, ref time) != 0)
                throw new InvalidOperationException("the local clock could not be set, error " + Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Sends time synchronization packets to UDP port Port of the devices. A packet is 'T', a flag
    /// byte (bit 0: the time is UTC, bit 1: an answer is expected), the year (two bytes,
    /// big-endian), month, day, hour, minute, second and day of week. Broadcasts go to
    /// 255.255.255.255 unless the environment variable LORRIVEX_UDP_BROADCAST_ADDRESS names another
    /// address.
    /// </summary>
    public class LorrivexUdpClient
    {
        private readonly UdpClient _client;

        public int Port { get; private set; }

        /// <summary>Milliseconds to wait for a device's answer.</summary>
        public int ReceiveTimeout
        {
            get { return _client.Client.ReceiveTimeout; }
            set { _client.Client.ReceiveTimeout = value; }
        }

        public LorrivexUdpClient(IPAddress localInterface, int port)
        {
            Port = port;
            _client = new UdpClient(new IPEndPoint(localInterface, 0));
            _client.EnableBroadcast = true;
        }

        public LorrivexUdpClient(int port)
            : this(IPAddress.Any, port)
        {
        }

        private static IPAddress BroadcastAddress
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("LORRIVEX_UDP_BROADCAST_ADDRESS");
                return string.IsNullOrEmpty(setting) ? IPAddress.Broadcast : IPAddress.Parse(setting);
            }
        }

        public void SetDateTime(DateTime dateTime)
        {
            Send(BroadcastAddress, dateTime, false, false);
        }

        public void SetDateTime_UTC(DateTime dateTime)
        {
            Send(BroadcastAddress, dateTime, true, false);
        }

        /// <summary>
        /// Sends to one device; with waitForAnswer, whether it answered within ReceiveTimeout.
        /// </summary>
        public bool SetDateTime(IPAddress device, DateTime dateTime, bool waitForAnswer)
        {
            return Send(device, dateTime, false, waitForAnswer);
        }

        public bool SetDateTime_UTC(IPAddress device, DateTime dateTime, bool waitForAnswer)
        {
            return Send(device, dateTime, true, waitForAnswer);
        }

        private bool Send(IPAddress target, DateTime dateTime, bool utc, bool waitForAnswer)
        {
            byte[] packet = new byte[]
            {
                (byte)'T', (byte)((utc ? 1 : 0) | (waitForAnswer ? 2 : 0)),
                (byte)(dateTime.Year >> 8), (byte)dateTime.Year, (byte)dateTime.Month, (byte)dateTime.Day,
                (byte)dateTime.Hour, (byte)dateTime.Minute, (byte)dateTime.Second, (byte)dateTime.DayOfWeek
            };
            _client.Send(packet, packet.Length, new IPEndPoint(target, Port));
            if (!waitForAnswer)
                return true;
            try
            {
                IPEndPoint remote = null;
                _client.Receive(ref remote);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Close()
        {
            _client.Close();
        }
    }
}
