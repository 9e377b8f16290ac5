/*
 * Builds the byte records an NTGDeviceStandIn serves as parameter metadata, group entries and
 * set-record addresses. It also builds the Device and configurator objects the tests connect with.
 * Ntg, NtgAddress and Group share one rule: a group id is written as its length followed by its
 * bytes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.DeviceConfiguration.Schema;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    /// <summary>
    /// Builds the records an NTG device holds and a Device pointing at a stand-in.
    /// </summary>
    internal static class NtgRecords
    {
        /// <summary>
        /// State flags ORed into the state byte of a record, for example Name | Default | NotSetYet
        /// = 0x52.
        /// </summary>
        public const byte Name = 0x40, ReadOnly = 0x20, Default = 0x10, Max = 0x08, Min = 0x04, NotSetYet = 0x02;

        /// <summary>EmbeddedConfigParameterMetadata layout; the name takes 12 bytes.</summary>
        public static byte[] Embedded(byte gid, byte subGid, byte itemId, byte type, byte dataBytes, byte state, string name, params byte[][] limits)
        {
            List<byte> record = new List<byte> { gid, subGid, itemId, type, dataBytes, state };
            if (name != null)
                record.AddRange(Encoding.ASCII.GetBytes(name.PadRight(12)));
            // Limits, such as a default value, are appended raw in the order given.
            record.AddRange(limits.SelectMany(l => l));
            return record.ToArray();
        }

        /// <summary>NTGConfigParameterMetadata extended layout, help id 7.</summary>
        public static byte[] Ntg(byte[] gid, byte itemId, byte type, byte dataBytes, byte state, string name, params byte[][] limits)
        {
            List<byte> record = new List<byte> { (byte)gid.Length };
            record.AddRange(gid);
            // The item fields are followed by the help id 7 and two zero bytes.
            record.AddRange(new byte[] { itemId, type, dataBytes, state, 7, 0, 0 });
            if (name != null)
            {
                // The name is length-prefixed, so Port becomes {4, 'P', 'o', 'r', 't'}.
                record.Add((byte)name.Length);
                record.AddRange(Encoding.UTF8.GetBytes(name));
            }
            record.AddRange(limits.SelectMany(l => l));
            return record.ToArray();
        }

        /// <summary>The set-record prefix of an NTG parameter.</summary>
        public static byte[] NtgAddress(byte[] gid, byte itemId)
        {
            // Example: gid {1, 2} and item 3 give {2, 1, 2, 3}.
            return new[] { (byte)gid.Length }.Concat(gid).Concat(new[] { itemId }).ToArray();
        }

        public static byte[] Group(byte[] gid, string name)
        {
            // A leading 0, then the length-prefixed id and the length-prefixed name; Group({1},
            // "Network") starts {0, 1, 1, 7}.
            return new byte[] { 0, (byte)gid.Length }.Concat(gid).Concat(new[] { (byte)name.Length }).Concat(Encoding.UTF8.GetBytes(name)).ToArray();
        }

        public static Device TcpDevice(int port)
        {
            Device device = new Device();
            device.CommunicationMode = Device.CommunicationModes.TCPIP;
            device.CommunicationOptions.Add(new CommunicationOptionsTCP { PortNumber = port });
            return device;
        }

        public static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        public static T Configurator<T>(Device device) where T : ConfiguratorBase
        {
            // Uses the constructor that takes a Device; a type without one fails at this call.
            T configurator = (T)System.Activator.CreateInstance(typeof(T), device);
            // Tests that need unmapped XML replace this mapper afterwards.
            configurator.SchemaMapper = new DefaultSchemaMapper();
            return configurator;
        }
    }
}
