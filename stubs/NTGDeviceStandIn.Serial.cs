// The NTG device stand-in on a serial line: it holds the master side of a pseudo-terminal, and
// Serial_Client opens the slave side (LORRIVEX_SERIAL_PORT_n names it). On the line it starts as a
// FunLine terminal in master mode, sending RESET_RESPONSE every half second until READY_FROM_HOST
// answers it;
// WRITE_USER_BUFFER_ITEM with data 0x01 switches it to NTG, and ChangetoBinaryMode switches it back.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LORRIVEX.Comms.Devices.FunLine;
using LORRIVEX.Comms.Devices.NTG;

namespace LORRIVEX.Comms.Devices.StandIns
{
    public partial class NTGDeviceStandIn
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, F_SETFL = 4, EAGAIN = 11;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ptsname_r(int fd, byte[] buffer, IntPtr length);

        [DllImport("libc", SetLastError = true)]
        private static extern int fcntl(int fd, int command, int argument);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        private int _master = -1;
        private volatile bool _lineClosed;

        /// <summary>Whether the line speaks NTG; otherwise FunLine.</summary>
        public bool InNtgMode { get; private set; }

        /// <summary>Whether the terminal sends reset responses, waiting for READY_FROM_HOST.</summary>
        public bool WaitingForHost { get; private set; }

        /// <summary>When false, the terminal ignores the switch to NTG.</summary>
        public bool AnswersProtocolSwitch { get; set; } = true;

        /// <summary>
        /// Serves the device on a new pseudo-terminal; gives the path of its slave side.
        /// </summary>
        public string ServeSerialLine()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("no pseudo-terminal could be opened, error " + Marshal.GetLastWin32Error());
            byte[] name = new byte[128];
            ptsname_r(_master, name, (IntPtr)name.Length);
            string path = Encoding.ASCII.GetString(name).TrimEnd('\0');
            fcntl(_master, F_SETFL, O_NONBLOCK);
            // a raw line without echo, as a serial line is; opening it once also makes a read tell
            // an open line (EAGAIN) from a closed one (EIO)
            Process.Start("stty", "-F " + path + " raw -echo").WaitForExit();
            WaitingForHost = true;
            new Thread(ServeLine) { IsBackground = true }.Start();
            return path;
        }

        private void ServeLine()
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[4096];
            DateTime lastReset = DateTime.MinValue;
            int master = _master;
            while (!_lineClosed)
            {
                long count = (long)read(master, chunk, (IntPtr)chunk.Length);
                if (count > 0)
                {
                    buffer.AddRange(chunk.Take((int)count));
                    while (InNtgMode ? AnswerNtg(buffer) : AnswerFunLine(buffer))
                    {
                    }
                    continue;
                }
                bool lineOpen = Marshal.GetLastWin32Error() == EAGAIN;
                if (!lineOpen)
                    buffer.Clear();
                else if (!InNtgMode && WaitingForHost && DateTime.Now - lastReset > TimeSpan.FromMilliseconds(500))
                {
                    SendFunLine(Command.FunLineCommands.RESET_RESPONSE, new byte[0]);
                    lastReset = DateTime.Now;
                }
                Thread.Sleep(10);
            }
            // closed here, so that no other line can get the descriptor while it is read
            close(master);
        }

        private bool AnswerNtg(List<byte> buffer)
        {
            NTGCommand command = NTGFrame.TryDecode(buffer);
            if (command == null)
                return false;
            byte[] reply = Answer(command);
            if (command.Code == (ushort)CommandCodes.ChangetoBinaryMode)
            {
                InNtgMode = false;
                WaitingForHost = true;
            }
            if (reply != null)
                Write(reply);
            return true;
        }

        private bool AnswerFunLine(List<byte> buffer)
        {
            Command command = Commander.TryDecode(buffer);
            if (command == null)
                return false;
            if (command.CommandCode == Command.FunLineCommands.READY_FROM_HOST)
            {
                WaitingForHost = false;
            }
            else if (command.CommandCode == Command.FunLineCommands.WRITE_USER_BUFFER_ITEM && AnswersProtocolSwitch
                && command.CommandData.SequenceEqual(new byte[] { 0x01 }))
            {
                SendFunLine(Command.FunLineCommands.READ_USER_BUFFER_ITEM_RESP, new byte[] { 0x00 });
                InNtgMode = true;
                WaitingForHost = false;
            }
            return true;
        }

        private void SendFunLine(Command.FunLineCommands code, byte[] data)
        {
            Command command = new Command(new byte[3], false) { CommandCode = code, CommandData = data };
            Write(new[] { Commander.SOH }.Concat(command.ToByteArray()).ToArray());
        }

        private void Write(byte[] data)
        {
            write(_master, data, (IntPtr)data.Length);
        }

        private void CloseSerialLine()
        {
            _lineClosed = true;
        }
    }
}
