// Stand-in for an NTG device (a terminal, or the NTG2 dongle with its door locks), which is another
// machine: a TCP listener on 127.0.0.1 that answers each NTG frame (NTGFrame) with one reply. It
// holds only what its creator gives it: group records, parameters, a clock, a reset status and
// replies per command code. It keeps every command it received. NTGDeviceStandIn.Serial.cs serves it
// on a pseudo-terminal as well.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using LORRIVEX.Comms.Devices.NTG;

namespace LORRIVEX.Comms.Devices.StandIns
{
    public partial class NTGDeviceStandIn : LoopbackListener
    {
        /// <summary>
        /// A parameter: the prefix of a set record that names it (for example GID, SubGID and
        /// ItemID, or the GID length, the GID and the ItemID), its descriptor and its value. A
        /// read returns the descriptor followed by the value. The descriptor begins with the
        /// address, the type and the declared data length.
        /// </summary>
        private class Parameter
        {
            public byte[] Address;
            public byte[] Descriptor;
            public byte[] Value;
            public byte[] InitialValue;
        }

        private class Reply
        {
            public byte[] Data;
            public uint? SourceAddress;
        }

        private const byte ListType = 11;

        private readonly List<Parameter> _parameters = new List<Parameter>();
        private readonly Dictionary<ushort, Queue<Reply>> _replies = new Dictionary<ushort, Queue<Reply>>();
        private readonly List<NTGCommand> _received = new List<NTGCommand>();
        private readonly object _lock = new object();

        /// <summary>The group records, in the order they are read.</summary>
        public List<byte[]> Groups { get; } = new List<byte[]>();

        /// <summary>The device's clock, set by SET_DATETIME.</summary>
        public DateTime Clock { get; set; } = new DateTime(2001, 1, 1);

        /// <summary>The status REGISTER_CLIENT answers with; 0 accepts the reset.</summary>
        public byte ResetStatus { get; set; }

        /// <summary>
        /// Listens on 127.0.0.1 at port, or at a free port for 0.
        /// </summary>
        public NTGDeviceStandIn(int port = 0)
            : base(port)
        {
        }

        /// <summary>
        /// Adds a parameter; address is the start of the set records that change it. A set record
        /// for no parameter is accepted and kept only in Received.
        /// </summary>
        public void AddParameter(byte[] address, byte[] descriptor, byte[] value)
        {
            lock (_lock)
                _parameters.Add(new Parameter { Address = address, Descriptor = descriptor, Value = value, InitialValue = value });
        }

        /// <summary>
        /// The current value of the parameter with that address.
        /// </summary>
        public byte[] GetValue(byte[] address)
        {
            lock (_lock)
                return _parameters.Single(p => p.Address.SequenceEqual(address)).Value;
        }

        /// <summary>
        /// Queues the reply data for the next command with that code; null data gives no reply.
        /// Without a queued reply a command is answered as the device's own commands are, or with
        /// the status byte 0.
        /// </summary>
        public void AddReply(ushort code, byte[] data, uint? sourceAddress = null)
        {
            lock (_lock)
            {
                if (!_replies.ContainsKey(code))
                    _replies[code] = new Queue<Reply>();
                _replies[code].Enqueue(new Reply { Data = data, SourceAddress = sourceAddress });
            }
        }

        /// <summary>
        /// Every command received so far.
        /// </summary>
        public List<NTGCommand> Received
        {
            get { lock (_lock) return _received.ToList(); }
        }

        protected override void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                List<byte> buffer = new List<byte>();
                byte[] chunk = new byte[4096];
                try
                {
                    int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.AddRange(chunk.Take(count));
                        NTGCommand command;
                        while ((command = NTGFrame.TryDecode(buffer)) != null)
                        {
                            byte[] reply = Answer(command);
                            if (reply != null)
                                stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        /// <summary>
        /// Handles one command and gives the reply frame, or null for no reply.
        /// </summary>
        public byte[] Answer(NTGCommand command)
        {
            Reply reply;
            lock (_lock)
            {
                _received.Add(command);
                Queue<Reply> queue;
                reply = _replies.TryGetValue(command.Code, out queue) && queue.Count > 0
                    ? queue.Dequeue()
                    : new Reply { Data = Execute(command) };
            }
            if (reply.Data == null)
                return null;
            NTGCommand answer = new NTGCommand(command.Code, reply.Data);
            answer.SourceAddress = reply.SourceAddress ?? command.DestinationAddress;
            answer.DestinationAddress = command.SourceAddress;
            return NTGFrame.Encode(answer);
        }

        private byte[] Execute(NTGCommand command)
        {
            byte[] data = command.Data;
            switch (command.Code)
            {
                case (ushort)NTGCommands.GET_CONFIGURATION_INFO:
                    return new byte[] { 0, (byte)(_parameters.Count >> 8), (byte)_parameters.Count, (byte)(Groups.Count >> 8), (byte)Groups.Count };
                case (ushort)NTGCommands.GET_CONFIGURATION_PARAMETER:
                    return Record(_parameters.Select(p => p.Descriptor.Concat(p.Value).ToArray()).ToList(), data);
                case (ushort)NTGCommands.GET_CONFIGURATION_GROUP:
                    return Record(Groups, data);
                case (ushort)NTGCommands.SET_CONFIGURATION_PARAMETER:
                    Parameter parameter = _parameters.FirstOrDefault(p => data.Length > p.Address.Length && data.Take(p.Address.Length).SequenceEqual(p.Address));
                    if (parameter == null)
                        return new byte[] { 0 };
                    byte[] value = data.Skip(parameter.Address.Length + 1).ToArray();
                    // a list's value is its two-byte selection followed by the options; a shorter
                    // value of a fixed width is padded with zero bytes to the declared length
                    int padding = Math.Max(0, parameter.Descriptor[parameter.Address.Length + 1] - value.Length);
                    parameter.Value = data[parameter.Address.Length] == ListType ? value.Concat(parameter.Value.Skip(2)).ToArray() : value.Concat(new byte[padding]).ToArray();
                    return new byte[] { 0 };
                case (ushort)NTGCommands.SET_DATETIME:
                    Clock = new DateTime(BitConverter.ToUInt16(data, 0), data[2], data[3], data[5], data[6], data[7]);
                    return new byte[] { 0 };
                case (ushort)NTGCommands.GET_DATETIME:
                    List<byte> clock = new List<byte> { 0 };
                    clock.AddRange(BitConverter.GetBytes((ushort)Clock.Year));
                    clock.AddRange(new byte[] { (byte)Clock.Month, (byte)Clock.Day, (byte)Clock.DayOfWeek, (byte)Clock.Hour, (byte)Clock.Minute, (byte)Clock.Second });
                    return clock.ToArray();
                case (ushort)NTGCommands.REGISTER_CLIENT:
                    if (ResetStatus == 0)
                        _parameters.ForEach(p => p.Value = p.InitialValue);
                    return new byte[] { ResetStatus };
                default:
                    return new byte[] { 0 };
            }
        }

        /// <summary>
        /// Status 0 and the record at the two-byte index, or status 1 past the end.
        /// </summary>
        private static byte[] Record(List<byte[]> records, byte[] index)
        {
            int i = (index[0] << 8) | index[1];
            return i < records.Count ? new byte[] { 0 }.Concat(records[i]).ToArray() : new byte[] { 1 };
        }

        public override void Dispose()
        {
            base.Dispose();
            CloseSerialLine();
        }
    }
}
