// Stands in for the maker's LORRIVEX.Comms.Devices.FunLine library: FunLine commands and the
// Commander that sends and receives them over an ICommunication channel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORRIVEX.Comms.Devices.FunLine
{
    /// <summary>
    /// One FunLine command. Its frame is address, code, data length, the data and, where present,
    /// a checksum (the XOR of the bytes before it).
    /// </summary>
    public class Command
    {
        public enum FunLineCommands : byte
        {
            WRITE_USER_BUFFER_ITEM = 0x85,
            READ_USER_BUFFER_ITEM_RESP = 0x95,
            RESET_RESPONSE = 0xE5,
            READY_FROM_HOST = 0xF5
        }

        public byte CommandAddress { get; set; }
        public FunLineCommands CommandCode { get; set; }
        public byte[] CommandData { get; set; }

        /// <summary>
        /// Reads a frame; withChecksum tells whether its last byte is a checksum, which must match.
        /// </summary>
        public Command(byte[] frame, bool withChecksum)
        {
            if (frame.Length < 3 || frame.Length < 3 + frame[2] + (withChecksum ? 1 : 0))
                throw new ArgumentException("the frame is too short");
            if (withChecksum && Checksum(frame, 3 + frame[2]) != frame[3 + frame[2]])
                throw new ArgumentException("the frame's checksum is wrong");
            CommandAddress = frame[0];
            CommandCode = (FunLineCommands)frame[1];
            CommandData = frame.Skip(3).Take(frame[2]).ToArray();
        }

        /// <summary>
        /// The frame with its checksum.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] data = CommandData ?? new byte[0];
            List<byte> frame = new List<byte> { CommandAddress, (byte)CommandCode, (byte)data.Length };
            frame.AddRange(data);
            frame.Add(Checksum(frame.ToArray(), frame.Count));
            return frame.ToArray();
        }

        internal static byte Checksum(byte[] frame, int count)
        {
            byte sum = 0;
            for (int i = 0; i < count; i++)
                sum ^= frame[i];
            return sum;
        }
    }

    /// <summary>
    /// Sends and receives FunLine frames; on the line each frame starts with SOH (0x01).
    /// </summary>
    public class Commander
    {
        public const byte SOH = 0x01;

        private readonly ICommunication _channel;
        private readonly List<byte> _received = new List<byte>();

        public Commander(ICommunication channel)
        {
            _channel = channel;
        }

        public bool Open()
        {
            _received.Clear();
            return _channel.IsOpen || _channel.Open();
        }

        /// <summary>
        /// Leaves the channel to its owner.
        /// </summary>
        public void Close()
        {
            _received.Clear();
        }

        public bool SendCommand(Command command)
        {
            try
            {
                List<byte> frame = new List<byte> { SOH };
                frame.AddRange(command.ToByteArray());
                _channel.Write(frame.ToArray());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The next whole frame received, or null when none is there yet.
        /// </summary>
        public Command ReceiveCommand()
        {
            if (_channel.BytesToRead > 0)
            {
                byte[] data;
                _channel.ReadBytes(out data);
                _received.AddRange(data);
            }
            return TryDecode(_received);
        }

        /// <summary>
        /// Takes the first whole frame with a good checksum out of the buffer.
        /// </summary>
        public static Command TryDecode(List<byte> buffer)
        {
            while (true)
            {
                int start = buffer.IndexOf(SOH);
                if (start < 0)
                {
                    buffer.Clear();
                    return null;
                }
                buffer.RemoveRange(0, start);
                if (buffer.Count < 4 || buffer.Count < 5 + buffer[3])
                    return null;
                byte[] frame = buffer.GetRange(1, 4 + buffer[3]).ToArray();
                try
                {
                    Command command = new Command(frame, true);
                    buffer.RemoveRange(0, frame.Length + 1);
                    return command;
                }
                catch (ArgumentException)
                {
                    buffer.RemoveAt(0);
                }
            }
        }
    }
}
