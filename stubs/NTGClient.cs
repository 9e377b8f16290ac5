// Stands in for the maker's LORRIVEX.Comms.Devices.NTG library: NTG commands, their frame layout
// and the NTGClient that sends them over an ICommunication channel and waits for the reply.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LORRIVEX.Comms.Devices.NTG.Business;

namespace LORRIVEX.Comms.Devices.NTG
{
    /// <summary>
    /// Commands of the configuration protocol.
    /// </summary>
    public enum NTGCommands : ushort
    {
        REGISTER_CLIENT = 0x0001,
        GET_DATETIME = 0x0002,
        SET_DATETIME = 0x0003,
        GET_CONFIGURATION_INFO = 0x0010,
        GET_CONFIGURATION_PARAMETER = 0x0011,
        GET_CONFIGURATION_GROUP = 0x0012,
        SET_CONFIGURATION_PARAMETER = 0x0013
    }

    /// <summary>
    /// Commands of the NTG2 dongle, the DL092 door locks and the protocol switch.
    /// </summary>
    public enum CommandCodes : ushort
    {
        ChangetoBinaryMode = 0x0100,
        DongleSetOperationMode = 0x0201,
        DongleGetUpdateResults = 0x0202,
        DongleDeleteAddressList = 0x0203,
        DongleLoadAddresses = 0x0204,
        DongleConfiguration = 0x0205,
        DongleGetStandaloneConfigurationResult = 0x0206,
        DongleDeleteMemory = 0x0207,
        DongleGETBookings = 0x0208,
        DConfigDisconnectFromDongle = 0x0301,
        DConfigGetSerialNumber = 0x0302,
        DConfigSetDateTime = 0x0303,
        DConfigSetAddress = 0x0304,
        GetFirmwareVersion = 0x0305,
        DeviceAddPerson = 0x0401,
        DeviceDeleteAllPerson = 0x0402,
        DeviceGETBookings = 0x0403,
        InitializeCylinder = 0x0404,
        SetSpecialDays = 0x0405,
        AddBlacklistEntry = 0x0406,
        EnterBootLoader = 0x0501,
        ExitBootLoader = 0x0502,
        LoadFirmwareBlock = 0x0503
    }

    /// <summary>
    /// One command or reply.
    /// </summary>
    public class NTGCommand
    {
        public ushort Code { get; set; }
        public byte[] Data { get; set; }
        public uint SourceAddress { get; set; }
        public uint DestinationAddress { get; set; }

        public NTGCommand()
        {
            Data = new byte[0];
        }

        public NTGCommand(ushort code, byte[] data)
        {
            Code = code;
            Data = data ?? new byte[0];
        }

        public override string ToString()
        {
            return string.Format("code:{0:X4} src:{1} dst:{2} data:{3}", Code, SourceAddress, DestinationAddress, BitConverter.ToString(Data ?? new byte[0]));
        }
    }

    /// <summary>
    /// The frame layout: STX (0x02), length of the rest up to the checksum (two bytes), code (two
    /// bytes), source and destination address (four bytes each), the data, and the XOR of every
    /// byte after STX. Numbers are big-endian.
    /// </summary>
    public static class NTGFrame
    {
        public const byte STX = 0x02;
        private const int HeaderLength = 10;

        public static byte[] Encode(NTGCommand command)
        {
            byte[] data = command.Data ?? new byte[0];
            List<byte> frame = new List<byte> { STX };
            frame.AddRange(BigEndian(HeaderLength + data.Length, 2));
            frame.AddRange(BigEndian(command.Code, 2));
            frame.AddRange(BigEndian(command.SourceAddress, 4));
            frame.AddRange(BigEndian(command.DestinationAddress, 4));
            frame.AddRange(data);
            frame.Add(Checksum(frame, 1, frame.Count - 1));
            return frame.ToArray();
        }

        /// <summary>
        /// Takes the first whole frame out of the buffer, dropping anything before it and any
        /// frame whose checksum fails; null while no whole frame is there.
        /// </summary>
        public static NTGCommand TryDecode(List<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                int start = buffer.IndexOf(STX);
                if (start < 0)
                {
                    buffer.Clear();
                    return null;
                }
                buffer.RemoveRange(0, start);
                if (buffer.Count < 3)
                    return null;
                int length = (buffer[1] << 8) | buffer[2];
                if (length < HeaderLength)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                if (buffer.Count < length + 4)
                    return null;
                if (Checksum(buffer, 1, length + 2) != buffer[length + 3])
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                NTGCommand command = new NTGCommand();
                command.Code = (ushort)ReadBigEndian(buffer, 3, 2);
                command.SourceAddress = (uint)ReadBigEndian(buffer, 5, 4);
                command.DestinationAddress = (uint)ReadBigEndian(buffer, 9, 4);
                command.Data = buffer.GetRange(13, length - HeaderLength).ToArray();
                buffer.RemoveRange(0, length + 4);
                return command;
            }
            return null;
        }

        private static byte Checksum(List<byte> bytes, int start, int count)
        {
            byte sum = 0;
            for (int i = start; i < start + count; i++)
                sum ^= bytes[i];
            return sum;
        }

        private static IEnumerable<byte> BigEndian(long value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
                yield return (byte)(value >> (8 * i));
        }

        private static long ReadBigEndian(List<byte> bytes, int start, int length)
        {
            long value = 0;
            for (int i = start; i < start + length; i++)
                value = (value << 8) | bytes[i];
            return value;
        }
    }

    /// <summary>
    /// The error of the last command that failed.
    /// </summary>
    public class NTGError
    {
        public int Code { get; private set; }
        public string Description { get; private set; }

        public NTGError(int code, string description)
        {
            Code = code;
            Description = description;
        }

        public override string ToString()
        {
            return string.Format("NTG error {0}: {1}", Code, Description);
        }
    }

    /// <summary>
    /// How many parameter and group records a device holds.
    /// </summary>
    public class NTGDeviceInformation
    {
        public int ParameterCount { get; set; }
        public int GroupCount { get; set; }
    }

    /// <summary>
    /// Sends NTG commands over a channel. Replies carry a status byte first, 0 for success.
    /// </summary>
    public class NTGClient : IDisposable
    {
        /// <summary>Error code used when no reply came.</summary>
        public const int NoResponse = -1;

        private readonly ICommunication _channel;
        private readonly List<byte> _received = new List<byte>();

        public uint DeviceAddress { get; set; }
        /// <summary>When set, a command without its own destination goes to DeviceAddress.</summary>
        public bool SendDeviceAddress { get; set; } = true;
        /// <summary>Milliseconds to wait for a reply.</summary>
        public uint CommunicationTimeOut { get; set; } = 3000;
        public NTGError LastError { get; private set; }

        public NTGClient(ICommunication channel)
        {
            if (channel == null)
                throw new ArgumentNullException("channel");
            _channel = channel;
        }

        /// <summary>
        /// Opens the channel unless it is open already.
        /// </summary>
        public bool Open()
        {
            return _channel.IsOpen || _channel.Open();
        }

        public void Close(bool closeChannel)
        {
            if (closeChannel)
                _channel.Close();
        }

        /// <summary>
        /// Leaves the channel to its owner.
        /// </summary>
        public void Dispose()
        {
            Close(false);
        }

        /// <summary>
        /// Sends the command; with waitForResponse, the reply, or null when none came within
        /// CommunicationTimeOut.
        /// </summary>
        public NTGCommand SendCommand(NTGCommand command, bool waitForResponse)
        {
            if (command.DestinationAddress == 0 && SendDeviceAddress)
                command.DestinationAddress = DeviceAddress;
            _received.Clear();
            _channel.ClearInBuffer();
            _channel.Write(NTGFrame.Encode(command));
            if (!waitForResponse)
                return null;

            DateTime end = DateTime.Now.AddMilliseconds(CommunicationTimeOut);
            do
            {
                if (_channel.BytesToRead > 0)
                {
                    byte[] data;
                    _channel.ReadBytes(out data);
                    _received.AddRange(data);
                    NTGCommand reply = NTGFrame.TryDecode(_received);
                    if (reply != null)
                        return reply;
                }
                Thread.Sleep(2);
            }
            while (DateTime.Now < end);
            LastError = new NTGError(NoResponse, "no response from the device");
            return null;
        }

        /// <summary>
        /// Sends the command and tells whether the device answered with status 0.
        /// </summary>
        private bool Execute(ushort code, byte[] data)
        {
            NTGCommand reply = SendCommand(new NTGCommand(code, data), true);
            if (reply == null)
                return false;
            if (reply.Data.Length == 0 || reply.Data[0] != 0)
            {
                int status = reply.Data.Length == 0 ? NoResponse : reply.Data[0];
                LastError = new NTGError(status, string.Format("command {0:X4} refused with status {1}", code, status));
                return false;
            }
            return true;
        }

        public NTGDeviceInformation GetConfigurationInformation()
        {
            NTGCommand reply = SendCommand(new NTGCommand((ushort)NTGCommands.GET_CONFIGURATION_INFO, null), true);
            if (reply == null || reply.Data.Length < 5 || reply.Data[0] != 0)
                return null;
            return new NTGDeviceInformation
            {
                ParameterCount = (reply.Data[1] << 8) | reply.Data[2],
                GroupCount = (reply.Data[3] << 8) | reply.Data[4]
            };
        }

        /// <summary>
        /// The parameter records, or null when the device did not answer.
        /// </summary>
        public List<byte[]> GetConfiguration()
        {
            return ReadRecords(NTGCommands.GET_CONFIGURATION_PARAMETER);
        }

        /// <summary>
        /// The group records, or null when the device did not answer.
        /// </summary>
        public List<byte[]> GetConfigurationGroups()
        {
            return ReadRecords(NTGCommands.GET_CONFIGURATION_GROUP);
        }

        /// <summary>
        /// Asks for record 0, 1, ... until the device answers with a status other than 0.
        /// </summary>
        private List<byte[]> ReadRecords(NTGCommands code)
        {
            List<byte[]> records = new List<byte[]>();
            for (ushort index = 0; ; index++)
            {
                NTGCommand reply = SendCommand(new NTGCommand((ushort)code, new byte[] { (byte)(index >> 8), (byte)index }), true);
                if (reply == null)
                    return null;
                if (reply.Data.Length == 0 || reply.Data[0] != 0)
                    return records;
                records.Add(reply.Data.Skip(1).ToArray());
            }
        }

        /// <summary>
        /// Sends each parameter record; how many the device stored.
        /// </summary>
        public int SetConfiguration(List<byte[]> parameters)
        {
            int stored = 0;
            foreach (byte[] parameter in parameters)
            {
                if (Execute((ushort)NTGCommands.SET_CONFIGURATION_PARAMETER, parameter))
                    stored++;
            }
            return stored;
        }

        public bool SetConfigurationParameter(byte gid, byte subGid, byte itemId, NTGConfigurationDataType type, byte[] value)
        {
            List<byte> record = new List<byte> { 2, gid, subGid, itemId, (byte)type };
            record.AddRange(value);
            return Execute((ushort)NTGCommands.SET_CONFIGURATION_PARAMETER, record.ToArray());
        }

        public bool InitializeCylinder()
        {
            return Execute((ushort)CommandCodes.InitializeCylinder, null);
        }

        /// <summary>
        /// year since 2000, month, and one char per day of the month, index 0 unused.
        /// </summary>
        public bool SetSpecialDays(byte year, byte month, string days)
        {
            List<byte> data = new List<byte> { year, month };
            data.AddRange(days.Select(c => (byte)c));
            return Execute((ushort)CommandCodes.SetSpecialDays, data.ToArray());
        }

        public bool AddBlacklistEntry(ulong cardNumber)
        {
            byte[] data = BitConverter.GetBytes(cardNumber);
            Array.Reverse(data);
            return Execute((ushort)CommandCodes.AddBlacklistEntry, data);
        }

        /// <summary>
        /// Block number (two bytes) then the block's data, sent with the given command code.
        /// </summary>
        public bool LoadFirmwareBlock(ushort blockNumber, byte[] data, CommandCodes code)
        {
            List<byte> block = new List<byte> { (byte)(blockNumber >> 8), (byte)blockNumber };
            block.AddRange(data);
            return Execute((ushort)code, block.ToArray());
        }
    }
}
