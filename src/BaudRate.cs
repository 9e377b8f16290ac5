/*
 * Supported serial speeds; casting a member to int gives its rate in bits per second.
 */
using SmartAssembly.Attributes;

namespace LORRIVEX.Comms.DeviceConfiguration
{
    [DoNotObfuscateType]
    public enum BaudRate
    {
        Baudrate_9600 = 9600, Baudrate_19200 = 19200, Baudrate_38400 = 38400, Baudrate_57600 = 57600, Baudrate_115200 = 115200
    }
}
