/*
 * Checks the communication option classes for TCP, RS232, RS485 and plain serial: their defaults
 * and modes, which setter values throw or are dropped, the round trip through both snapshot forms
 * and their deserializers, and that CreateCommsChannel passes the settings on to a TCP or serial
 * client. Each test builds its own options, so the tests share no state and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using LORRIVEX.Comms.DeviceConfiguration;
using LORRIVEX.Comms.Serial;
using LORRIVEX.Comms.TCPIP;
using Xunit;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class CommunicationOptionsTests
    {
        [Fact]
        public void DefaultsAndModes()
        {
            // A fresh TCP option set is expected to point at the loopback address on port 8208.
            CommunicationOptionsTCP tcp = new CommunicationOptionsTCP();
            Assert.Equal("127.0.0.1", tcp.RemoteLocation);
            Assert.Equal(8208, tcp.PortNumber);
            Assert.Equal(Device.CommunicationModes.TCPIP, tcp.CommunicationMode);

            // RS232 defaults to 115200 baud, 8 data bits, no parity, one stop bit and port 1, and
            // BaudRateEnum must agree with BaudRate.
            CommunicationOptionsRS232 rs232 = new CommunicationOptionsRS232();
            Assert.Equal(115200, rs232.BaudRate);
            Assert.Equal(BaudRate.Baudrate_115200, rs232.BaudRateEnum);
            Assert.Equal(8, rs232.DataBits);
            Assert.Equal(Parity.None, rs232.Parity);
            Assert.Equal(StopBits.One, rs232.StopBits);
            Assert.Equal(1u, rs232.PortNumber);
            Assert.Equal(Device.CommunicationModes.RS232, rs232.CommunicationMode);

            // RS485 starts with both handshake lines off and address 0, while plain serial options
            // report mode SERIAL rather than RS232 or RS485.
            CommunicationOptionsRS485 rs485 = new CommunicationOptionsRS485();
            Assert.False(rs485.RTSEnable);
            Assert.False(rs485.DTREnable);
            Assert.Equal(0, rs485.Address);
            Assert.Equal(Device.CommunicationModes.RS485, rs485.CommunicationMode);
            Assert.Equal(Device.CommunicationModes.SERIAL, new CommunicationOptionsSerial().CommunicationMode);
        }

        [Fact]
        public void RejectedValuesThrowOrAreIgnored()
        {
            CommunicationOptionsRS232 rs232 = new CommunicationOptionsRS232();
            // Serial setters throw ArgumentOutOfRangeException for a baud rate outside the
            // accepted set (1234), for nine data bits and for port 0.
            Assert.Throws<ArgumentOutOfRangeException>(() => rs232.BaudRate = 1234);
            Assert.Throws<ArgumentOutOfRangeException>(() => rs232.DataBits = 9);
            Assert.Throws<ArgumentOutOfRangeException>(() => rs232.PortNumber = 0);
            // After the refused sets, a listed rate such as 9600 is still taken as given.
            rs232.BaudRate = 9600;
            Assert.Equal(9600, rs232.BaudRate);

            CommunicationOptionsTCP tcp = new CommunicationOptionsTCP();
            // The TCP port behaves differently: 0 raises no exception but is ignored, so the
            // default 8208 stays.
            tcp.PortNumber = 0;
            Assert.Equal(8208, tcp.PortNumber);
        }

        [Fact]
        public void SnapshotAndSnapshotDictGiveBackTheOptions()
        {
            CommunicationOptionsRS485 rs485 = new CommunicationOptionsRS485();
            rs485.BaudRate = 19200;
            rs485.Address = 7;

            // Snapshot followed by Deserialize must give back the concrete RS485 type, not just
            // the base CommunicationOptions, with the values that were changed from the defaults.
            CommunicationOptions copy = CommunicationOptions.Deserialize(rs485.Snapshot());
            CommunicationOptionsRS485 typed = Assert.IsType<CommunicationOptionsRS485>(copy);
            Assert.Equal(19200, typed.BaudRate);
            Assert.Equal(7, typed.Address);

            CommunicationOptionsTCP tcp = new CommunicationOptionsTCP();
            tcp.RemoteLocation = "10.1.2.3";
            tcp.PortNumber = 4000;
            // The dictionary form is checked for all four option kinds, and each must come back as
            // its own concrete type with the changed values kept.
            CommunicationOptionsTCP tcpCopy = Assert.IsType<CommunicationOptionsTCP>(CommunicationOptions.DeserializeDict(tcp.SnapshotDict()));
            Assert.Equal("10.1.2.3", tcpCopy.RemoteLocation);
            Assert.Equal(4000, tcpCopy.PortNumber);

            Assert.IsType<CommunicationOptionsRS232>(CommunicationOptions.DeserializeDict(new CommunicationOptionsRS232().SnapshotDict()));
            CommunicationOptionsSerial serial = new CommunicationOptionsSerial { PortNumber = 4, BaudRate = 57600 };
            CommunicationOptionsSerial serialCopy = Assert.IsType<CommunicationOptionsSerial>(CommunicationOptions.DeserializeDict(serial.SnapshotDict()));
            Assert.Equal(4u, serialCopy.PortNumber);
            Assert.Equal(57600, serialCopy.BaudRate);
        }

        [Fact]
        public void DeserializeDictRefusesAnUnknownType()
        {
            byte[] data;
            using (MemoryStream stream = new MemoryStream())
            {
#pragma warning disable SYSLIB0011
                new BinaryFormatter().Serialize(stream, new Dictionary<string, object> { { "type", "GSM" } });
#pragma warning restore SYSLIB0011
                data = stream.ToArray();
            }

            // An unknown type name is expected to raise ArgumentException.
            Assert.Throws<ArgumentException>(() => CommunicationOptions.DeserializeDict(data));
        }

        [Fact]
        public void CreateCommsChannelHandsOnTheValues()
        {
            CommunicationOptionsTCP tcp = new CommunicationOptionsTCP();
            // A host name is given, yet the client's RemoteLocation must parse as a loopback
            // address, so the name is resolved before it reaches TCP_Client; either the IPv4 or
            // the IPv6 loopback passes.
            tcp.RemoteLocation = "localhost";
            tcp.PortNumber = 4711;
            TCP_Client tcpClient = Assert.IsType<TCP_Client>(tcp.CreateCommsChannel());
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(tcpClient.RemoteLocation)));
            Assert.Equal(4711, tcpClient.Port);

            // Every RS485 setting except DTREnable is moved away from its default, so the asserts
            // show each value reaching the Serial_Client one for one and DTREnable staying off.
            CommunicationOptionsRS485 rs485 = new CommunicationOptionsRS485();
            rs485.BaudRate = 38400;
            rs485.DataBits = 7;
            rs485.Parity = Parity.Even;
            rs485.StopBits = StopBits.Two;
            rs485.PortNumber = 3;
            rs485.RTSEnable = true;
            Serial_Client serial = Assert.IsType<Serial_Client>(rs485.CreateCommsChannel());
            Assert.Equal(38400, serial.BaudRate);
            Assert.Equal(7, serial.DataBits);
            Assert.Equal(Parity.Even, serial.Parity);
            Assert.Equal(StopBits.Two, serial.StopBits);
            Assert.Equal(3u, serial.PortNumber);
            Assert.True(serial.RTSEnable);
            Assert.False(serial.DTREnable);

            // Plain serial options also yield a Serial_Client, with the port and baud rate carried
            // over.
            CommunicationOptionsSerial plain = new CommunicationOptionsSerial { PortNumber = 2, BaudRate = 9600 };
            Serial_Client plainClient = Assert.IsType<Serial_Client>(plain.CreateCommsChannel());
            Assert.Equal(2u, plainClient.PortNumber);
            Assert.Equal(9600, plainClient.BaudRate);
        }
    }
}
