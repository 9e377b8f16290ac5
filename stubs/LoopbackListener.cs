// Shared by the stand-ins for servers and devices reached over TCP: a listener on 127.0.0.1 that
// serves each connection on a thread of its own.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LORRIVEX.Comms.Devices.StandIns
{
    public abstract class LoopbackListener : IDisposable
    {
        private readonly TcpListener _listener;
        private int _openConnections;

        public int Port { get; private set; }

        /// <summary>
        /// How many connections are being served; one ends when its client closes it.
        /// </summary>
        public int OpenConnections
        {
            get { return Volatile.Read(ref _openConnections); }
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port, or at a free port for 0.
        /// </summary>
        protected LoopbackListener(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves one connection until it ends.
        /// </summary>
        protected abstract void Serve(TcpClient client);

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    Interlocked.Increment(ref _openConnections);
                    new Thread(() =>
                    {
                        try
                        {
                            Serve(client);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _openConnections);
                        }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public virtual void Dispose()
        {
            _listener.Stop();
        }
    }
}
