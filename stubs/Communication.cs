// Stands in for the maker's LORRIVEX.Comms channels: the ICommunication contract, a TCP client and
// a serial client over System.IO.Ports, each buffering what it receives until it is read.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LORRIVEX.Comms
{
    public delegate void DataReceivedEventHandler(object sender);

    /// <summary>
    /// A byte channel to a device.
    /// </summary>
    public interface ICommunication
    {
        event DataReceivedEventHandler DataReceived;
        bool IsOpen { get; }
        int ReadTimeout { get; set; }
        int BytesToRead { get; }
        bool Open();
        void Close();
        /// <summary>Takes every buffered byte.</summary>
        int ReadBytes(out byte[] data);
        void ClearInBuffer();
        void Write(byte[] data);
    }

    /// <summary>
    /// Keeps the received bytes for the channels.
    /// </summary>
    public abstract class BufferedCommunication : ICommunication
    {
        private readonly List<byte> _inBuffer = new List<byte>();

        public event DataReceivedEventHandler DataReceived;
        public abstract bool IsOpen { get; }
        public int ReadTimeout { get; set; } = 1000;
        public abstract bool Open();
        public abstract void Close();
        public abstract void Write(byte[] data);

        public int BytesToRead
        {
            get
            {
                Poll();
                lock (_inBuffer) return _inBuffer.Count;
            }
        }

        public int ReadBytes(out byte[] data)
        {
            Poll();
            lock (_inBuffer)
            {
                data = _inBuffer.ToArray();
                _inBuffer.Clear();
            }
            return data.Length;
        }

        public void ClearInBuffer()
        {
            lock (_inBuffer) _inBuffer.Clear();
        }

        /// <summary>
        /// Takes what the channel has received so far into the buffer, for channels that do not
        /// report it at once.
        /// </summary>
        protected virtual void Poll()
        {
        }

        protected void OnReceived(byte[] data, int count)
        {
            lock (_inBuffer)
            {
                for (int i = 0; i < count; i++)
                    _inBuffer.Add(data[i]);
            }
            DataReceived?.Invoke(this);
        }
    }
}

namespace LORRIVEX.Comms.TCPIP
{
    /// <summary>
    /// TCP connection to RemoteLocation:Port.
    /// </summary>
    public class TCP_Client : BufferedCommunication
    {
        private IPAddress _remote = IPAddress.Loopback;
        private TcpClient _client;
        private volatile bool _connected;

        /// <summary>
        /// An IP address; anything else throws a FormatException.
        /// </summary>
        public string RemoteLocation
        {
            get { return _remote.ToString(); }
            set { _remote = IPAddress.Parse(value); }
        }

        public int Port { get; set; }
        public int OpenTimeout { get; set; } = 5000;

        public override bool IsOpen
        {
            get { return _connected; }
        }

        /// <summary>
        /// Connects; false when nobody answers within OpenTimeout.
        /// </summary>
        public override bool Open()
        {
            Close();
            try
            {
                _client = new TcpClient(_remote.AddressFamily);
                if (!_client.ConnectAsync(_remote, Port).Wait(OpenTimeout))
                {
                    Close();
                    return false;
                }
                _connected = true;
                TcpClient client = _client;
                new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        private void ReadLoop(TcpClient client)
        {
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    OnReceived(buffer, count);
            }
            catch (Exception)
            {
            }
            if (client == _client)
                _connected = false;
        }

        public override void Close()
        {
            _connected = false;
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }

        public override void Write(byte[] data)
        {
            if (_client == null)
                throw new InvalidOperationException("the connection is not open");
            _client.GetStream().Write(data, 0, data.Length);
        }
    }
}

namespace LORRIVEX.Comms.Serial
{
    /// <summary>
    /// Serial line. Port number n opens the device path named by the environment variable
    /// LORRIVEX_SERIAL_PORT_n, else COMn on Windows and /dev/ttyS(n-1) elsewhere.
    /// </summary>
    public class Serial_Client : BufferedCommunication
    {
        private SerialPort _port;

        public uint PortNumber { get; set; } = 1;
        public int BaudRate { get; set; } = 115200;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Handshake Handshake { get; set; } = Handshake.None;
        public bool DTREnable { get; set; }
        public bool RTSEnable { get; set; }

        public override bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        /// <summary>
        /// The device path that PortNumber stands for.
        /// </summary>
        public string PortName
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("LORRIVEX_SERIAL_PORT_" + PortNumber);
                if (!string.IsNullOrEmpty(name))
                    return name;
                return OperatingSystem.IsWindows() ? "COM" + PortNumber : "/dev/ttyS" + (PortNumber - 1);
            }
        }

        public override bool Open()
        {
            Close();
            try
            {
                _port = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits);
                _port.Handshake = Handshake;
                _port.ReadTimeout = ReadTimeout;
                _port.Open();
                // a freshly opened line starts with nothing received
                _port.DiscardInBuffer();
                if (DTREnable)
                    _port.DtrEnable = true;
                if (RTSEnable)
                    _port.RtsEnable = true;
                _port.DataReceived += (sender, e) => Poll();
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        /// <summary>
        /// Reads what the port holds; the port's DataReceived event comes late.
        /// </summary>
        protected override void Poll()
        {
            lock (this)
            {
                try
                {
                    SerialPort port = _port;
                    int count = port == null ? 0 : port.BytesToRead;
                    if (count > 0)
                    {
                        byte[] data = new byte[count];
                        count = port.Read(data, 0, count);
                        OnReceived(data, count);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public override void Close()
        {
            if (_port != null)
            {
                try
                {
                    _port.Close();
                }
                catch (Exception)
                {
                }
                _port = null;
            }
        }

        public override void Write(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }
    }
}
