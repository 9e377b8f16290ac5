// Reads the configuration of an NTG device over TCP, changes one value and saves it. The device is
// the stand-in from stubs/, started here on 127.0.0.1.
using System;
using System.Text;
using System.Xml;
using LORRIVEX.Comms.DeviceConfiguration;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Comms.DeviceConfiguration.Schema;
using LORRIVEX.Comms.Devices.StandIns;

using (NTGDeviceStandIn standIn = new NTGDeviceStandIn())
{
    // group {1} "Configuration" with the WORD parameter "Port" (item 1, value 80)
    standIn.Groups.Add(new byte[] { 0, 1, 1, 13 }.Concat("Configuration"));
    standIn.AddParameter(new byte[] { 1, 1, 1 },
        new byte[] { 1, 1, 1, 2, 2, 0x40, 0, 0, 0, 4 }.Concat("Port"), new byte[] { 0, 80 });

    Device device = new Device { CommunicationMode = Device.CommunicationModes.TCPIP };
    device.CommunicationOptions.Add(new CommunicationOptionsTCP { PortNumber = standIn.Port });
    NTGConfigurator configurator = new NTGConfigurator(device) { SchemaMapper = new DefaultSchemaMapper() };

    string xml = configurator.GetConfiguration();
    Console.WriteLine(xml);

    XmlDocument doc = new XmlDocument();
    doc.LoadXml(xml);
    doc.SelectSingleNode("/Configuration/Port").InnerText = "8080";
    Console.WriteLine("saved: " + configurator.SaveConfiguration(doc.OuterXml));

    doc.LoadXml(configurator.GetConfiguration());
    Console.WriteLine("Port read back: " + doc.SelectSingleNode("/Configuration/Port").InnerText);
}

static class Bytes
{
    public static byte[] Concat(this byte[] head, string text)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(head, Encoding.ASCII.GetBytes(text)));
    }
}
