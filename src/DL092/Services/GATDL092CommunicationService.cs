/*
 * Sends commands to an NTG2 dongle and to door devices reached through it, turning request values
 * into byte payloads and turning the dongle's byte responses into numbers, lists and result
 * objects. Most public operations take their own ICommunication channel, wrap it in a new
 * NTGClient, open it, send one or more NTGCommand objects and dispose the client in a finally
 * block or using statement, so no connection state carries over between calls. On a little-endian
 * host, most multi-byte integers are sent and read big-endian, built by BitConverter followed by
 * Array.Reverse or by explicit shifts. Paged reads (update results, standalone results, bookings)
 * repeat a request with a running index until the dongle signals the end. Cylinder configuration,
 * firmware upload, booking download and person loading report progress through the
 * LoadingProgressChanged event, which is raised synchronously on the calling thread.
 */
using LORRIVEX.Comms.Devices.NTG;
using LORRIVEX.Comms.Devices.NTG.Business;
using LORRIVEX.Comms.Devices;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Attributes;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Entities;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Exceptions;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers;
using LORRIVEX.Comms.DeviceConfiguration.Configurators;
using LORRIVEX.Logging;
using LORRIVEX.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Services
{
    /// <summary>
    /// Provides methods to send commands to the NTG2 dongle and the connected devices
    /// </summary>
    public class GATDL092CommunicationService
    {
        /// <summary>
        /// Is raised, when the loading progress has been changed.
        /// </summary>
        public event EventHandler<LoadingProgressChangedEventArgs> LoadingProgressChanged;

        /// <summary>
        /// Holds the communication channel
        /// </summary>
        ICommunication _communicationChannel = null;

        /// <summary>
        /// Initializes a new instance of the GATDL092CommunicationService.
        /// </summary>
        /// <param name="communicationChannel">Communication channel</param>
        public GATDL092CommunicationService(ICommunication communicationChannel)
        {
            // A null channel is rejected here with an ArgumentNullException that carries no
            // parameter name.
            if (communicationChannel == null)
            {
                throw new ArgumentNullException();
            }

            this._communicationChannel = communicationChannel;
        }
        
        /// <summary>
        /// Sets the dongle's operation mode to shifting or standalone
        /// </summary>
        public void SetOperationMode(ICommunication communicationChannel, DongleWorkingModeEnum dongleMode, DeviceTypeEnum deviceType = DeviceTypeEnum.DL370, bool LoadFirmware = false)
        {
            // Declared outside the try so that the finally block can dispose the client even when
            // Open or SendCommand throws.
            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                NTGCommand command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleSetOperationMode;
                // The payload is always three bytes: mode, device-type flag and firmware flag. A
                // new byte array is zero-filled, so a mode or device type that no case below
                // matches leaves its byte at 0.
                command.Data = new byte[3];

                // Byte 0 is 1 for Shifting and 0 for Standalone.
                switch (dongleMode)
                {
                    case DongleWorkingModeEnum.Shifting:
                        command.Data[0] = 1;
                        break;
                    case DongleWorkingModeEnum.Standalone:
                        command.Data[0] = 0;
                        break;
                }

                //DL320 and DL350 won't accept new configuration parameter "DeviceType", therefore the dongle must be configured as DL010 for these models
                switch (deviceType)
                {
                    case DeviceTypeEnum.DL320:
                    case DeviceTypeEnum.DL350DL360:
                        command.Data[1] = 1;
                        break;
                    case DeviceTypeEnum.DL370:
                    case DeviceTypeEnum.Unknown:
                        // DL370 and Unknown both send 0 in byte 1, the same value as an unmatched
                        // device type.
                        command.Data[1] = 0;
                        break;
                }

                // Byte 2 is 1 when LoadFirmware is true and 0 otherwise.
                if (LoadFirmware == true)
                {
                    command.Data[2] = 1;
                }
                else
                {
                    command.Data[2] = 0;
                }

                NTGCommand response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException("Dongle did not respond to a command. Check the configuration and if it is properly connected.");
                }

                // Success means a non-empty response whose first byte is 0. Any other first byte,
                // or an empty data array, is reported as a communication error.
                if (response.Data.Length == 0 || response.Data[0] != 0)
                {
                    throw new DLInvalidResponseException("There was an error communicating to the dongle.");
                }

                // Close runs only on the success path. When an exception is thrown, the client is
                // disposed in the finally block without being closed first.
                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// GetFWUpdateResult - Gets the Result after Downloading FW to the Lock
        /// </summary>
        /// <param name="communicationChannel"></param>
        /// <returns>A List of output paris address, error string</returns>
        public List<KeyValuePair<int, string>> GetFWUpdateResult(ICommunication communicationChannel, uint customTimeout = 0)
        {
            NTGCommand command, response;

            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();

            int lockAddress = 0;
            byte[] addr;
            short count = 0;
            byte[] cnt;
            Boolean continueRead = true;
            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);
                client.Open();
                // A zero timeout keeps the client's default timeout. Any other value replaces it
                // for every request in the loop below.
                if (customTimeout != 0)
                {
                    client.CommunicationTimeOut = customTimeout;
                }

                // Each pass asks the dongle for one entry of its update-result table by index,
                // starting at 0. The loop ends only when the dongle returns status 2; every other
                // stop is an exception.
                while (continueRead)
                {
                    command = new NTGCommand();
                    command.Code = (ushort)CommandCodes.DongleGetUpdateResults;
                    // The index is sent as a two-byte big-endian value. For example, count 1 gives
                    // GetBytes {0x01, 0x00}, which is reversed to {0x00, 0x01}.
                    cnt = BitConverter.GetBytes(count);
                    Array.Reverse(cnt);
                    command.Data = cnt;
                    // The index is incremented before the reply is checked, so the next pass
                    // requests the following table entry.
                    count++;

                    // A valid reply needs at least four bytes: status in byte 0, lock address in
                    // bytes 1–2 and result code in byte 3. A null reply, null data or empty data
                    // raises DLNoResponseException; one to three bytes raise
                    // DLInvalidResponseException.
                    response = client.SendCommand(command, true);

                    // Check Response object Data and Response Code
                    if (response == null || response.Data == null || response.Data.Length == 0)
                    {
                        throw new DLNoResponseException("Dongle did not respond to a command. Check the configuration and if it is properly connected.");
                    }
                    else if (response.Data.Length < 4)
                    {
                        throw new DLInvalidResponseException("Received a invalid response from the dongle.");
                    }

                    // Check Response Message Type
                    switch (response.Data[0])
                    {
                        // Status 0 means an entry follows in this reply. Status 1, 3 and any
                        // unknown status throw a DLException, which discards every entry collected
                        // so far.
                        case 0:
                            break;
                        case 1:
                            throw new DLException("Error reading table");
                        case 2:
                            // Status 2 marks the end of the table. The end reply itself adds
                            // nothing to the list.
                            continueRead = false;
                            break;
                        case 3:
                            throw new DLException("Wrong command message.");
                        default:
                            throw new DLException("Unknown firmware update state.");
                    }

                    if (continueRead)
                    {
                        // Get Lock Address
                        addr = new byte[2];
                        // Bytes 1–2 hold the lock address big-endian. For example, {0x00, 0x2A} is
                        // reversed to {0x2A, 0x00} and read as 42.
                        Array.Copy(response.Data, 1, addr, 0, 2);
                        Array.Reverse(addr);
                        lockAddress = BitConverter.ToInt16(addr, 0);

                        // Check Result of Update via Result Code
                        switch (response.Data[3])
                        {
                            // Result code 0 is stored with an empty string, so callers can treat
                            // an empty value as a successful update for that address. Codes
                            // 128–132 get fixed messages, and any other code gets a generic one.
                            case 0:
                                list.Add(new KeyValuePair<int, string>(lockAddress, ""));
                                break;
                            case 128:
                                list.Add(new KeyValuePair<int, string>(lockAddress, "Wrong block was sent to device."));
                                break;
                            case 129:
                                list.Add(new KeyValuePair<int, string>(lockAddress, "Write to flash failed."));
                                break;
                            case 130:
                                list.Add(new KeyValuePair<int, string>(lockAddress, "There was an CRC error. Check if update file is not corrupted."));
                                break;
                            case 131:
                                list.Add(new KeyValuePair<int, string>(lockAddress, "Tried to load Firmware update to the wrong door lock."));
                                break;
                            case 132:
                                list.Add(new KeyValuePair<int, string>(lockAddress, "Invalid mode."));
                                break;
                            default:
                                list.Add(new KeyValuePair<int, string>(lockAddress, "Received an unknown error code."));
                                break;
                        }
                    }
                }
                
                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            // The list keeps the order of the dongle's table. An address that appears twice is
            // listed twice.
            return list;
        }

        /// <summary>
        /// Deletes the address list stored in the NTG2 dongle.
        /// </summary>
        public void DeleteAddressList(ICommunication communicationChannel)
        {
            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                NTGCommand command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleDeleteAddressList;

                // The delete command carries no data. Success is judged only by the first response
                // byte being 0.
                NTGCommand response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException("Dongle did not respond to a command. Check the configuration and if it is properly connected.");
                }

                // A null response is checked above, so this line only separates an empty data
                // array or a non-zero status from success.
                if (response.Data.Length == 0 || response.Data[0] != 0)
                {
                    throw new DLInvalidResponseException("There was an error communicating to the dongle.");
                }

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads the specified address list to the NTG2 dongle.
        /// </summary>
        /// <param name="serialNumber">Serial number of the device</param>
        /// <param name="address">Address to map the serial number to</param>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public void LoadAddressList(ICommunication communicationChannel, int serialNumber, uint address)
        {
            NTGCommand command, response;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleLoadAddresses;

                // The six-byte payload is the serial number big-endian (four bytes) followed by
                // the address big-endian (two bytes).
                byte[] serialNumberBytes = BitConverter.GetBytes(serialNumber);
                Array.Reverse(serialNumberBytes);
                // The address is cast to ushort, so only its low 16 bits are sent. For example,
                // 0x10005 is sent as 0x0005.
                byte[] addressBytes = BitConverter.GetBytes((ushort)address);
                Array.Reverse(addressBytes);

                // Worked example: serialNumber 0x01020304 and address 5 give 01 02 03 04 00 05.
                // The uint/ushort overload further down builds the same layout with shifts.
                command.Data = new byte[6];
                Array.Copy(serialNumberBytes, command.Data, 4);
                Array.Copy(addressBytes, 0, command.Data, 4, 2);

                response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException("Dongle did not respond to a command. Check the configuration and if it is properly connected.");
                }

                if (response.Data.Length == 0 || response.Data[0] != 0)
                {
                    throw new DLInvalidResponseException("There was an error communicating to the dongle.");
                }

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the dongle's device type. Can be DL010, DL350/DL360, DL370
        /// </summary>
        /// <returns>Device type number</returns>
        public DeviceTypeEnum GetDeviceType(ICommunication communicationChannel)
        {
            NTGCommand command, response;

            DeviceTypeEnum deviceType = DeviceTypeEnum.Unknown;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleConfiguration;
                // The three-byte request {0, 0, 4} selects the configuration block whose byte 6
                // holds the device type. GetDeviceAddress sends {0, 0, 0} to the same command.
                command.Data = new byte[] { 0, 0, 4 };

                response = client.SendCommand(command, true);

                // A missing reply, or a reply of six bytes or fewer, gives DeviceTypeEnum.Unknown
                // instead of an exception. Byte 6 is cast straight to the enum, so a value with no
                // named member is returned as a raw number.
                if (response != null && response.Data.Length > 6)
                {
                    deviceType = (DeviceTypeEnum)response.Data[6];
                }

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return deviceType;
        }

        /// <summary>
        /// Disconnects the specified connected device to the dongle.
        /// </summary>
        /// <param name="deviceAddress">Device to disconnect from the dongle</param>
        /// <returns>True on success, false if connection could not be closed, for example when the device was not being connected</returns>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        public bool DisconnectDeviceFromDongle(ICommunication communicationChannel, uint deviceAddress)
        {
            NTGCommand command, response;
            bool successful = false;
            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();
                // The client's DeviceAddress and the command's DestinationAddress are both set to
                // the target device, the same pattern used by every device-addressed call in this
                // class.
                client.DeviceAddress = deviceAddress;

                command = new NTGCommand();
                command.DestinationAddress = deviceAddress;
                command.Code = (ushort)CommandCodes.DConfigDisconnectFromDongle;

                response = client.SendCommand(command, true);

                // Success is inferred only from the reply carrying more than one data byte; the
                // byte values themselves are not inspected. A null reply or a reply of one byte or
                // less returns false without throwing.
                if (response != null && response.Data.Length > 1)
                {
                    successful = true;
                }

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return successful;
        }

        /// <summary>
        /// Gets the address of the currently connected device.
        /// </summary>
        /// <returns>Address of the device</returns>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public int GetDeviceAddress(ICommunication communicationChannel)
        {
            NTGCommand command, response;

            int address = -1;
            byte[] arrValue = new byte[2];

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);
                client.Open();

                command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleConfiguration;
                // Same configuration read as GetDeviceType, but the device address is taken from
                // bytes 6–7 of the reply.
                command.Data = new byte[] { 0, 0, 0 };

                response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // The reply needs at least eight bytes, because bytes 6 and 7 are read below. A
                // reply of seven bytes or fewer throws.
                if (response.Data.Length <= 7)
                {
                    throw new DLInvalidResponseException();
                }

                // Bytes 6–7 are big-endian and are read as a signed 16-bit value. For example,
                // {0x00, 0x0C} gives 12.
                Array.Copy(response.Data, 6, arrValue, 0, 2);
                Array.Reverse(arrValue);

                address = BitConverter.ToInt16(arrValue, 0);

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return address;
        }

        /// <summary>
        /// Gets the address of the currently connected device with a more quiet behaviour (small timeout and no retries)
        /// </summary>
        /// <param name="communicationChannel"></param>
        /// <returns>Address of the device if successful, -1 => devicde not found</returns>
        public int TryGetDeviceAddress(ICommunication communicationChannel, int customTimeout = 0)
        {
            NTGCommand command, response;

            int address = -1;
            byte[] arrValue = new byte[2];

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                // Only a positive timeout replaces the client's default, and the int is cast to
                // UInt32 for the property.
                if(customTimeout > 0)
                {
                    client.CommunicationTimeOut = (UInt32)customTimeout;
                }

                command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleConfiguration;
                command.Data = new byte[] { 0, 0, 0 };

                response = client.SendCommand(command, true);

                // Unlike GetDeviceAddress, this requires exactly eight data bytes and never throws
                // for a bad reply. Anything else leaves the result at -1, which callers read as
                // "no device found".
                if (response != null && response.Data.Length == 8)
                {
                    Array.Copy(response.Data, 6, arrValue, 0, 2);
                    Array.Reverse(arrValue);

                    address = BitConverter.ToInt16(arrValue, 0);
                }

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return address;
        }

        /// <summary>
        /// Gets the Firmware Version of the specifed device via its address.
        /// </summary>
        /// <returns>Firmware Version</returns>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public int GetFirmwareVersion(ICommunication communicationChannel, uint deviceAddress)
        {
            NTGCommand command, response;

            int version = -1;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();
                client.DeviceAddress = deviceAddress;

                command = new NTGCommand();
                command.DestinationAddress = deviceAddress;
                command.Code = (ushort)CommandCodes.GetFirmwareVersion;

                response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // The reply must have a zero status in byte 0 and at least two bytes, because the
                // version is the single byte at index 1.
                if (response.Data.Length <= 1 || response.Data[0] != 0)
                {
                    throw new DLInvalidResponseException();
                }

                // The version is one byte, so the result is 0–255 on success; -1 is never
                // returned, because failures throw instead.
                version = response.Data[1];
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return version;
        }

        /// <summary>
        /// Gets the serial number of the currently connected device.
        /// The serial number is mapped to an address through the LoadAddressList function.
        /// </summary>
        /// <returns>Serial number of the device</returns>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public int GetSerialNumber(ICommunication communicationChannel, uint deviceAddress)
        {
            int serialNumber = -1;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();
                client.DeviceAddress = deviceAddress;

                NTGCommand command = new NTGCommand();
                command.DestinationAddress = deviceAddress;
                command.Code = (ushort)CommandCodes.DConfigGetSerialNumber;

                NTGCommand response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // At least five data bytes are required before the reversal below.
                if (response.Data.Length < 5)
                {
                    throw new DLInvalidResponseException();
                }

                // The whole data array is reversed in place, which changes response.Data itself.
                // ToInt32 then reads the last four original bytes as a big-endian value. Example:
                // a five-byte reply {s, 0x00, 0x01, 0x02, 0x03} gives 0x00010203 = 66051, and the
                // leading byte s is ignored.
                Array.Reverse(response.Data);
                serialNumber = BitConverter.ToInt32(response.Data, 0);

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return serialNumber;
        }

        /// <summary>
        /// Sets the date and time of the device with the specified address.
        /// </summary>
        /// <param name="dateTime">Date and time to set</param>
        /// <param name="deviceAddress">Address of the device</param>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public void SetDateAndTime(ICommunication communicationChannel, DateTime dateTime, uint deviceAddress)
        {
            NTGCommand command, response;

            List<byte> data = null;
            NTGClient client = null;

            try
            {
                data = new List<byte>();
                client = new NTGClient(communicationChannel);

                client.Open();
                client.DeviceAddress = deviceAddress;

                // Eight bytes are sent: year low byte, year high byte, month, day, day of week,
                // hour, minute, second. For example, year 2024 (0x07E8) is sent as 0xE8 then 0x07.
                // Unlike most integers here, the year goes low byte first.
                data.Add((byte)dateTime.Year);
                data.Add((byte)(dateTime.Year >> 8));
                data.Add((byte)dateTime.Month);
                data.Add((byte)dateTime.Day);
                // DayOfWeek is cast to its numeric value, so Sunday is sent as 0 and Saturday as
                // 6.
                data.Add((byte)dateTime.DayOfWeek);
                data.Add((byte)dateTime.Hour);
                data.Add((byte)dateTime.Minute);
                data.Add((byte)dateTime.Second);

                command = new NTGCommand();
                command.DestinationAddress = deviceAddress;
                command.Code = (ushort)CommandCodes.DConfigSetDateTime;
                command.Data = data.ToArray();

                response = client.SendCommand(command, true);

                // A reply only has to exist. Its data is ignored, so a device that rejects the
                // time is not detected here.
                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // not checking for the data field because we don't care about it.
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets the specified new address to the device with the specified current address.
        /// </summary>
        /// <param name="currentAddress">Current address of the device</param>
        /// <param name="newAddress">Address to assign to the device</param>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public void SetAddress(ICommunication communicationChannel, uint currentAddress, uint newAddress)
        {
            NTGCommand command, response;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();
                client.DeviceAddress = currentAddress;

                command = new NTGCommand();
                command.DestinationAddress = currentAddress;
                command.Code = (ushort)CommandCodes.DConfigSetAddress;
                // The payload ends with the new address big-endian; only its low 16 bits are sent.
                // For example, newAddress 0x0102 gives {0, 0, 0, 2, 0x01, 0x02}. The command is
                // sent to the current address, so the device must still answer there.
                command.Data = new byte[] { 0, 0, 0, 2, (byte)(newAddress >> 8), (byte)(newAddress & 0xff) };

                response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // The change is accepted only when the reply has a first byte of 0. An empty reply
                // or any other status throws without a message.
                if (response.Data.Length == 0 || response.Data[0] != 0)
                {
                    throw new DLInvalidResponseException();
                }
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends the command to the dongle to load the specified serial number to the NTG2 dongle to the specified address.
        /// </summary>
        public void LoadAddressList(ICommunication communicationChannel, uint serialNumber, ushort lockNumber)
        {
            NTGCommand command, response;
            List<byte> data = new List<byte>();

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleLoadAddresses;

                // The shifts produce the same six-byte big-endian layout as the int/uint overload
                // above. For example, serialNumber 0x0A0B0C0D and lockNumber 0x0102 give 0A 0B 0C
                // 0D 01 02.
                data.Add((byte)((serialNumber & 0xFF000000) >> 24));
                data.Add((byte)((serialNumber & 0x00FF0000) >> 16));
                data.Add((byte)((serialNumber & 0x0000FF00) >> 8));
                data.Add((byte)(serialNumber & 0x000000FF));
                data.Add((byte)((lockNumber & 0xFF00) >> 8));
                data.Add((byte)(lockNumber & 0x00FF));

                command.Data = data.ToArray();

                response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // The success rule is the same as in the other dongle commands: a non-empty reply
                // whose first byte is 0.
                if (response.Data.Length == 0 || response.Data[0] != 0)
                {
                    throw new DLInvalidResponseException();
                }
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Configures the connected device with the specified cylinder configuration.
        /// </summary>
        /// <param name="cylinder">Entity that holds the device configuration</param>
        /// <exception cref="DLException">Thrown when an unrelated error occurs</exception>
        /// <exception cref="NTGInvalidResponseException">Thrown when the device sent an invalid response</exception>
        /// <exception cref="NTGNoResponseException">Thrown when the device did not respond</exception>
        public void ConfigureCylinder(ICommunication communicationChannel, DLCylinder cylinder, CancellationTokenSource cancelationToken)
        {
            // All parameters are collected into this list first and sent later over one client, so
            // reflection and conversion errors surface before anything is written to the device.
            List<NTGConfigParameter> cylParameters = new List<NTGConfigParameter>();
            // This is a 64-byte bitfield with room for 512 assigned groups, one bit each.
            byte[] assignedGroups = new byte[64];

            // Progress restarts from 0 at each phase (parameters, special days, blacklist,
            // persons). The value describes the current phase, not the whole configuration.
            OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
            {
                Progress = 0,
                StatusText = "Progress Configuration"
            });

            try
            {
                // Only public instance properties of the runtime cylinder type are scanned. Their
                // order follows what reflection returns, and that order decides the order in which
                // parameters are sent.
                PropertyInfo[] cylProperties = cylinder.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

                foreach (PropertyInfo info in cylProperties)
                {
                    // A property marked as a parameter becomes one NTGConfigParameter. The
                    // attribute's group, subgroup, item id, data type and byte count describe
                    // where and how the value is stored.
                    if (info.IsDefined(typeof(NTGParameterAttribute), false))
                    {
                        NTGParameterAttribute attribute = (NTGParameterAttribute)info.GetCustomAttributes(typeof(NTGParameterAttribute), false)[0];

                        NTGConfigParameter param = new NTGConfigParameter();
                        // GroupId and SubGroupId are read through .Value, so a parameter attribute
                        // without both set throws here. The catch at the end wraps that error in a
                        // DLException.
                        param.GID = new byte[] { attribute.GroupId.Value, attribute.SubGroupId.Value };
                        param.ItemID = attribute.ItemId;
                        param.ParamType = attribute.DataType;
                        param.DataBytes = attribute.DataBytes;

                        object paramValue = info.GetValue(cylinder, null);
                        // The value is converted through its ToString text. A null property value
                        // throws here, which the method reports as a configuration error.
                        param.Value = NTGConfigParameter.ConvertValueToByteArray(paramValue.ToString(), param);

                        // VersionHotelMode is sent only when ChangeVersionHotelMode is true. Every
                        // other parameter is always added.
                        if (cylinder.ChangeVersionHotelMode || info.Name != "VersionHotelMode")
                        {
                            cylParameters.Add(param);
                        }
                        else
                        {
                            ApplicationLogger.LogDebug("Parameter will not be added:" + param);
                        }

                        ApplicationLogger.LogDebug(string.Format("Found Parameter: {0}\t{1}", info.Name, paramValue));
                    }
                    else if (info.IsDefined(typeof(NTGSubGroupCollectionAttribute), false))
                    {
                        ApplicationLogger.LogDebug(string.Format("Begin Subgroup Handling: {0}", info.Name));
                        // Collection-valued properties expand into several parameters through
                        // HandleSubGroupCollection, which are appended after those found so far.
                        cylParameters = cylParameters.Concat(HandleSubGroupCollection(cylinder, info)).ToList();
                        ApplicationLogger.LogDebug(string.Format("End Subgroup Handling: {0}", info.Name));
                    }
                }

                // AssignedGroups is a comma-separated list of group numbers. Empty entries such as
                // the one in "3,,5" are dropped, but a non-numeric entry makes ushort.Parse throw.
                string[] assignedGroupsArr = cylinder.AssignedGroups.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string assignedGroup in assignedGroupsArr)
                {
                    // Group numbers are 1-based. Group g sets bit (g-1)%8 of byte (g-1)/8 in the
                    // bitfield, so group 10 sets bit 1 of byte 1 and group 512 sets bit 7 of byte
                    // 63.
                    ushort group = ushort.Parse(assignedGroup);

                    // Modify Assigned Groups Bitfield
                    NumericFunctions.WriteBitsToByteArrayMSB(assignedGroups, new byte[] { 0x01 }, 0, 0, (group - 1) / 8, (group - 1) % 8, 1);
                }

                // The bitfield is turned into hex text because ConvertValueToByteArray takes its
                // input as a string.
                string assignedGroupsString = Functions.GetHexStringFromByteArray(assignedGroups);

                // The 64-byte bitfield is sent as eight items in group 0x01/0x00, with item ids
                // 0–7 and 8 bytes each.
                for (int i = 0; i <= 7; i++)
                {
                    NTGConfigParameter param = new NTGConfigParameter();
                    param.GID = new byte[] { 0x01, 0x00 };
                    param.ItemID = (byte)i;
                    param.ParamType = NTGConfigurationDataType.Hex;
                    param.DataBytes = 8;
                    // Item i takes characters i*16 to i*16+15, which is 16 hex digits or 8 bytes.
                    // The eight substrings need at least 128 characters, two per byte of the
                    // bitfield.
                    param.Value = NTGConfigParameter.ConvertValueToByteArray(assignedGroupsString.Substring(i * 16, 16), param);
                    cylParameters.Add(param);
                }

                // One client carries the initialization, person deletion, parameter, special-day
                // and blacklist commands. Persons are loaded afterwards over a separate client.
                using (NTGClient client = new NTGClient(communicationChannel))
                {
                    client.DeviceAddress = cylinder.Address;
                    client.Open();
                    // Initialization is given a 20-second timeout. The timeout is then lowered to
                    // 8 seconds for the shorter commands that follow.
                    client.CommunicationTimeOut = 20000;
                    OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                    {
                        Progress = 0,
                        StatusText = "Start initializing device"
                    });
                    if (!client.InitializeCylinder())
                    {
                        throw new DLInvalidResponseException("Initializing device failed.");
                    }
                    client.CommunicationTimeOut = 8000;
                    // Existing persons are deleted before any parameter is written.
                    // DeleteAllPerson throws only for a reply it can read and reject.
                    this.DeleteAllPerson(client);
                    for (int i = 0; i < cylParameters.Count; i++)
                    {
                        // Progress is (i+1)*100/Count. For example, parameter 3 of 12 reports 25,
                        // and the last parameter always reports 100.
                        OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                        {
                            Progress = Convert.ToByte((i + 1) * 100 / cylParameters.Count),
                            StatusText = string.Format("Loading Parameter {0} of {1}", (i + 1), cylParameters.Count)
                        });

                        NTGConfigParameter param = cylParameters[i];
                        ApplicationLogger.LogDebug(string.Format("Setting GID[{0}], SubGID[{1}], ItemId[{2}], Type[{3}], Value[{4}]", param.GID[0], param.GID[1], param.ItemID, param.ParamType, BitConverter.ToString(param.Value)));
                        // A failed write with error code 130 or 131 is logged and skipped, and
                        // configuration continues. Any other failure stops the whole configuration
                        // with an exception.
                        if (!client.SetConfigurationParameter(param.GID[0], param.GID[1], param.ItemID, param.ParamType, param.Value))
                        {
                            ApplicationLogger.LogError(string.Format("Setting Parameter Failed. Error: [{0}]", client.LastError != null ? client.LastError.Description : string.Empty));
                            if(client.LastError == null || (client.LastError.Code != 130 && client.LastError.Code != 131))
                                throw new DLInvalidResponseException(string.Format("Received an invalid response for a command to set a configuration parameter.\r\n{0}", client.LastError.Description));
                        }
                        else
                        {
                            ApplicationLogger.LogDebug(string.Format("Setting Parameter Successful"));
                        }

                        // Cancellation is checked after each parameter is sent, so the parameter
                        // in progress is always finished first. The same check follows each
                        // special-day month, blacklist entry and person.
                        if (cancelationToken.IsCancellationRequested)
                        {
                            throw new DLActionCanceled();
                        }
                    }

                    // Special days are written for five calendar years starting with the current
                    // one, one call per month, which is 60 calls in all.
                    int startYear = DateTime.Now.Year;
                    for (int year = startYear; year < startYear + 5; year++)
                    {
                        for (byte month = 1; month <= 12; month++)
                        {
                            // Each month is a 32-character string with one position per day of the
                            // month. Index 0 is never written by the loop below, so it stays '0'.
                            char[] daysConfig = "00000000000000000000000000000000".ToCharArray();

                            foreach(SpecialDayInfo specialDay in cylinder.SpecialDays.Where(x => x.Date.Year == year && x.Date.Month == month))
                            {
                                // The DayType's byte value becomes the character code at the index
                                // of the day. For example, a special day on the 15th writes index
                                // 15.
                                daysConfig[specialDay.Date.Day] = (char)(byte)specialDay.DayType;
                            }

                            // The year is sent as an offset from 2000 in one byte, so 2025 goes
                            // out as 25. Any false result stops the configuration.
                            if (client.SetSpecialDays((byte)(year - 2000), month, new string(daysConfig)))
                            {
                                ApplicationLogger.LogDebug("Setting special days for year/month " + year + month);
                                const int NUM_OF_MONTH = 12 * 5; // 5 years to set special days
                                // Progress counts months across the five years. Month 6 of the
                                // second year gives (6 + 12) * 100 / 60 = 30, and the last month
                                // gives 100.
                                int percentProgress = ((month + 12 * (year - startYear)) * 100) / NUM_OF_MONTH;
                                OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                                {
                                    Progress = Convert.ToByte(percentProgress),
                                    StatusText = string.Format("Loading Special Days of month {0} of year {1}", month, year)
                                });
                            }
                            else
                            {
                                throw new DLInvalidResponseException("Received an invalid response for a command to set a special day.");
                            }

                            if (cancelationToken.IsCancellationRequested)
                            {
                                throw new DLActionCanceled();
                            }
                        }
                    }

                    // Blocked cards are written only when IgnoreBlackListEnabled is false. Any
                    // card that fails stops the configuration.
                    if (!cylinder.IgnoreBlackListEnabled)
                    {
                        for (int i = 0; i < cylinder.BlockedCards.Count; i++)
                        {
                            if (client.AddBlacklistEntry(cylinder.BlockedCards[i]))
                            {
                                ApplicationLogger.LogDebug("Adding Card to Blacklist: " + cylinder.BlockedCards[i]);
                                // Progress is (i+1)*100/Count, so the last card always reports
                                // 100.
                                OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                                {
                                    Progress = Convert.ToByte(((i + 1) * 100) / cylinder.BlockedCards.Count),
                                    StatusText = string.Format("Loading Blacklist Card {0} of {1}", i, cylinder.BlockedCards.Count)
                                });
                            }
                            else
                            {
                                throw new DLInvalidResponseException("Received an invalid response for a command to load the blacklist.");
                            }

                            if (cancelationToken.IsCancellationRequested)
                            {
                                throw new DLActionCanceled();
                            }
                        }
                    }
                    // The client is closed before persons are loaded, because LoadPersons opens
                    // its own client on the same channel.
                    client.Close(false);
                }

                // Persons are written only in ReadOnly and ReadOnlyUID modes. In any other mode
                // the person list is left unchanged on the device after DeleteAllPerson cleared it
                // above.
                if (cylinder.OperationMode == DLOperationMode.ReadOnly || cylinder.OperationMode == DLOperationMode.ReadOnlyUID)
                {
                    // ToList copies PersonalRights into a list, so later changes to the cylinder's
                    // collection do not affect the loop in LoadPersons.
                    this.LoadPersons(communicationChannel, cylinder.PersonalRights.ToList(), cylinder.Address, cancelationToken);
                }
                else
                {
                    ApplicationLogger.LogDebug(string.Format("Persons not loaded to cylinder with address \"{0}\" because it's not in ReadOnly mode.", cylinder.Address));
                }
            }
            catch (DLException)
            {
                // DLException and any type derived from it pass through unchanged, so callers
                // still see the specific error or cancellation.
                throw;
            }
            catch (Exception exc)
            {
                ApplicationLogger.LogError("An error occurred loading the configuration", exc);
                // Any other exception is logged and wrapped in a plain DLException that keeps only
                // the original message text.
                throw new DLException("An error occurred loading the configuration: " + exc.Message);
            }
        }

        /// <summary>
        /// Deletes every person on the device the given client already addresses. It relies on the
        /// caller having set DeviceAddress and opened the client. Status 0 is success, status 2
        /// throws an EEPROM error, and any other status is reported as "not supported". A null
        /// reply or null data returns silently.
        /// </summary>
        public void DeleteAllPerson(Devices.NTG.NTGClient client)
        {
            try
            {
                NTGCommand command = new NTGCommand();
                command.Code = (UInt16)CommandCodes.DeviceDeleteAllPerson;
                // The destination comes from the client's current DeviceAddress rather than from a
                // parameter.
                command.DestinationAddress = client.DeviceAddress;
                NTGCommand response = null;

                response = client.SendCommand(command, true);

                if (response != null)
                {
                    if (response.Data != null)
                    {
                        // Only byte 0 is read. An empty data array makes the indexer throw, and
                        // that exception ends up in the general catch below instead of being
                        // thrown to the caller.
                        switch (response.Data[0])
                        {
                            case 0: break; // Ok
                            case 2: ApplicationLogger.LogError("EEPROM error"); throw new DLInvalidResponseException(string.Format("Could not delete all persons.\r\n"));
                            default:// No support 
                                throw new DLInvalidResponseException("Delete all persons is not supported by this device.");
                        }
                    }
                }
            }
            catch (DLException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Non-DL exceptions are logged and swallowed, so configuration continues after
                // them. DL exceptions are rethrown above.
                ApplicationLogger.LogError("", exc);
            }
        }
                
        /// <summary>
        /// Gets the standalone configuration result.
        /// </summary>
        /// <returns>List of standalone configuration results</returns>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public List<StandaloneConfigurationResult> GetStandaloneConfigurationResult(ICommunication communicationChannel)
        {
            // The list's Count also serves as the index of the next record to request, so records
            // are requested 0, 1, 2, and so on.
            List<StandaloneConfigurationResult> results = new List<StandaloneConfigurationResult>();
            NTGCommand command, response;

            bool continueRead = true;

            byte[] valueArr;
            int lineAddress;
            int errorCode;
            DateTime configuredAt;
            string downloadKey;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                do
                {
                    command = new NTGCommand();
                    command.Code = (ushort)CommandCodes.DongleGetStandaloneConfigurationResult;
                    // The index is sent big-endian in two bytes. For example, 300 records already
                    // read gives {0x01, 0x2C}.
                    command.Data = new byte[] { (byte)(results.Count >> 8), (byte)results.Count };

                    response = client.SendCommand(command, true);

                    // A record reply is exactly 16 bytes. Any other length, a null reply or null
                    // data ends the read quietly and returns the records gathered so far.
                    if (response != null && response.Data != null && response.Data.Length == 16)
                    {
                        // A zero first byte marks a record. Any other value marks the end of the
                        // list.
                        if (response.Data[0] == 0)
                        {
                            valueArr = new byte[2];
                            Array.Copy(response.Data, 1, valueArr, 0, 2);
                            Array.Reverse(valueArr);
                            // Bytes 1–2 hold the address of the configured lock, big-endian.
                            lineAddress = BitConverter.ToInt16(valueArr, 0);

                            // Byte 3 is copied as is into ErrorCode; no mapping is applied here.
                            errorCode = response.Data[3];

                            valueArr = new byte[4];
                            // Bytes 12–15 become an eight-character upper-case hex string. For
                            // example, {0x0A, 0xFF, 0x00, 0x12} gives "0AFF0012".
                            Array.Copy(response.Data, 12, valueArr, 0, 4);
                            downloadKey = string.Empty;
                            foreach (var item in valueArr)
                            {
                                downloadKey += item.ToString("X2");
                            }
                            
                            valueArr = new byte[8];
                            Array.Copy(response.Data, 4, valueArr, 0, 8);
                            // Bytes 4–11 use the same eight-byte layout that SetDateAndTime
                            // writes: the year low byte first, and the fifth byte (the day-of-week
                            // slot) skipped. Values the DateTime constructor rejects throw, and
                            // the client is still disposed by the finally block.
                            configuredAt = new DateTime(valueArr[0] + (valueArr[1] << 8), valueArr[2], valueArr[3], valueArr[5], valueArr[6], valueArr[7]);

                            results.Add(new StandaloneConfigurationResult()
                            {
                                AddressOfConfiguredLock = lineAddress,
                                ErrorCode = errorCode,
                                DownloadKey = downloadKey,
                                ConfiguredAt = configuredAt
                            });
                        }
                        else
                        {
                            // The end marker ends the loop without adding a record.
                            continueRead = false;
                        }
                    }
                    else
                    {
                        continueRead = false;
                    }
                }
                while (continueRead);

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }

            return results;
        }

        /// <summary>
        /// Deletes the memory of the NTG2 dongle.
        /// </summary>
        public void DeleteDongleMemory(ICommunication communicationChannel)
        {
            NTGCommand command, response;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);

                client.Open();

                command = new NTGCommand();
                command.Code = (ushort)CommandCodes.DongleDeleteMemory;

                response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // The reply must be exactly one byte. Status 0 is success, 1 and 2 have their own
                // messages, and any other value, or any other length, throws a generic
                // invalid-response error.
                if (response.Data.Length == 1)
                {
                    if (response.Data[0] == 1)
                    {
                        throw new DLInvalidResponseException("Dongle could not erase memory. Probably there is a hardware issue.");
                    }

                    // Status 2 means the dongle still holds bookings, so they must be read before
                    // the memory can be erased.
                    if (response.Data[0] == 2)
                    {
                        throw new DLInvalidResponseException("Could not erase memory of dongle because there are bookings left.");
                    }
                    else if (response.Data[0] != 0)
                    {
                        throw new DLInvalidResponseException();
                    }
                }
                else
                {
                    throw new DLInvalidResponseException();
                }

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets the bookings from the specified device.
        /// </summary>
        /// <param name="cylinderAddress">Address of the device</param>
        /// <returns>List of bookings that were received</returns>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public GetBookingsResult GetBookingsFromDoor(ICommunication communicationChannel, uint cylinderAddress)
        {
            NTGCommand command, response;
            // Failures are reported through result.Successful instead of exceptions. Every
            // exception in this method is caught below.
            GetBookingsResult result = new GetBookingsResult();

            bool continueRead = true;

            int count = 0;
            try
            {
                result.Successful = true;

                using (NTGClient client = new NTGClient(communicationChannel))
                {
                    client.Open();
                    client.DeviceAddress = cylinderAddress;
                    // The same request, with no data, is sent repeatedly, and each reply hands
                    // back the device's next booking. No index is sent.
                    do
                    {
                        command = new NTGCommand();
                        command.Code = (ushort)CommandCodes.DeviceGETBookings;
                        command.DestinationAddress = cylinderAddress;

                        response = client.SendCommand(command, true);

                        if (response != null && response.Data != null)
                        {
                            // Each 16-byte reply is one raw booking, stored under the cylinder's
                            // address. A one-byte reply is the normal end; any other length ends
                            // the loop and marks the result unsuccessful.
                            if (response.Data.Length == 16)
                            {
                                result.AddBookingRawData((int)cylinderAddress, response.Data);

                                count++;
                                // Progress is raised every tenth booking with status text only, so
                                // Progress keeps its default value in these events.
                                if (count % 10 == 0)
                                {
                                    OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                                    {
                                        StatusText = string.Format("{0}. Booking downloaded.", count)
                                    });
                                }
                            }
                            else if (response.Data.Length == 1)
                            {
                                continueRead = false;
                            }
                            else
                            {
                                continueRead = false;
                                result.Successful = false;
                            }
                        }
                        else
                        {
                            continueRead = false;
                            result.Successful = false;
                        }
                    }
                    while (continueRead);

                    client.Close(false);
                }

                //Parse bookings
                foreach (KeyValuePair<int, List<byte[]>> kvp in result.BookingsRawData)
                {
                    // Raw records are parsed only after the transfer ends. A parse error in any
                    // record sets Successful to false, but bookings parsed before it stay in the
                    // result.
                    foreach (byte[] item in kvp.Value)
                    {
                        result.AddBooking(kvp.Key, DLBooking.CreateFromByteArray(item));
                    }
                }
            }
            catch (Exception)
            {
                // Bookings and raw data already gathered remain in the result when an exception
                // occurs, so a caller may get partial data marked unsuccessful.
                result.Successful = false;
            }

            return result;
        }

        /// <summary>
        /// Gets all available bookings from the dongle's memory.
        /// </summary>
        /// <returns>List of bookings that were received</returns>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public GetBookingsResult GetBookingsFromDongle(ICommunication communicationChannel)
        {
            NTGCommand command, response;
            GetBookingsResult result = new GetBookingsResult();

            bool continueRead = true;

            // The booking index is a signed 16-bit counter sent big-endian and incremented after
            // every request.
            short iterator = 0;

            try
            {
                result.Successful = true;

                using (NTGClient client = new NTGClient(communicationChannel))
                {
                    client.Open();

                    do
                    {
                        // For example, iterator 2 gives GetBytes {0x02, 0x00}, which is reversed
                        // to {0x00, 0x02}.
                        byte[] data = BitConverter.GetBytes(iterator);
                        Array.Reverse(data);
                        
                        command = new NTGCommand();
                        command.Code = (ushort)CommandCodes.DongleGETBookings;
                        command.Data = data;

                        response = client.SendCommand(command, true);

                        if (response != null && response.Data != null)
                        {
                            
                            if (response.Data.Length == 16)
                            {
                                // The dongle's records are grouped by the source address of each
                                // reply, so one call can return bookings from several devices.
                                result.AddBookingRawData((int)response.SourceAddress, response.Data);
                            }
                            else if (response.Data.Length == 1)
                            {
                                continueRead = false;
                            }
                            else
                            {
                                continueRead = false;
                                result.Successful = false;
                            }
                        }
                        else
                        {
                            continueRead = false;
                            result.Successful = false;
                        }

                        iterator++;
                    }
                    while (continueRead);

                    client.Close(false);
                }

                //Parse bookings
                foreach (KeyValuePair<int, List<byte[]>> kvp in result.BookingsRawData)
                {
                    foreach (byte[] item in kvp.Value)
                    {
                        result.AddBooking(kvp.Key, DLBooking.CreateFromByteArray(item));
                    }
                }
            }
            catch
            {
                // This bare catch covers every exception, including non-CLS ones, and marks the
                // result unsuccessful while keeping what was already collected.
                result.Successful = false;
            }

            return result;
        }

        /// <summary>
        /// Enters the dongle to the bootloader mode.
        /// </summary>
        /// <exception cref="DLNoResponseException">Thrown when the device does not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public void EnterExitBootloader(ICommunication communicationChannel, bool isEnter, uint deviceAddress)
        {
            NTGCommand command, response;

            NTGClient client = null;

            try
            {
                client = new NTGClient(communicationChannel);
                client.Open();

                command = new NTGCommand();

                // isEnter chooses between entering and leaving bootloader mode. The command has no
                // destination address and no data.
                if (isEnter)
                {
                    command.Code = (ushort)CommandCodes.EnterBootLoader;
                }
                else
                {
                    command.Code = (ushort)CommandCodes.ExitBootLoader;
                }

                response = client.SendCommand(command, true);

                if (response == null)
                {
                    throw new DLNoResponseException();
                }

                // The reply must be exactly one byte with value 0; anything else throws.
                if (response.Data.Length == 1)
                {
                    if (response.Data[0] != 0)
                    {
                        throw new DLInvalidResponseException();
                    }
                }
                else
                {
                    throw new DLInvalidResponseException();
                }

                client.Close(false);
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Updates the firmware of the specified device.
        /// </summary>
        /// <param name="header">Header of the firmware image</param>
        /// <param name="firmware">Firmware image to send</param>
        /// <exception cref="NTGNoResponseException">Thrown when the dongle did not respond to a command</exception>
        /// <exception cref="DLInvalidResponseException">Thrown when an invalid response is received from the NTG2 dongle</exception>
        public void UpdateFirmware(ICommunication communicationChannel, byte[] header, byte[] firmware, uint deviceAddress)
        {
            byte[] dataBlock;

            // Max. data blockzise is 32 bytes
            int blockSize = 32;
            int blockLength = 0;
            // Worked example: a 100-byte firmware gives Ceiling(100 / 32) = 4 chunks of 32, 32, 32
            // and 4 bytes.
            int numberOfChunks = (int)Math.Ceiling((double)firmware.Length / blockSize);

            using (NTGClient client = new NTGClient(communicationChannel))
            {
                client.Open();
                // The header always goes first as block 1, so firmware chunks are numbered from 2.
                // In the example, the four chunks are blocks 2 to 5.
                client.LoadFirmwareBlock(1, header, CommandCodes.LoadFirmwareBlock);

                int i = 0;

                while ((i * blockSize) < firmware.Length)
                {
                    // The last chunk takes only the bytes that remain. With 100 bytes and i = 3,
                    // this gives Min(32, 100 - 96) = 4.
                    blockLength = Math.Min(blockSize, firmware.Length - (i * blockSize));
                    dataBlock = new byte[blockLength];
                    Array.Copy(firmware, (i * blockSize), dataBlock, 0, blockLength);

                    // A failed firmware block aborts the upload with an exception. The using block
                    // still disposes the client.
                    if (!client.LoadFirmwareBlock((ushort)(i + 2), dataBlock, CommandCodes.LoadFirmwareBlock))
                    {
                        throw new DLInvalidResponseException("Loading firmware block failed");
                    }

                    // Progress is raised about twenty times per upload. With fewer than 20 chunks
                    // the step falls to 1, so every block reports; with 4 chunks the values are 0,
                    // 25, 50 and 75.
                    if (i % Math.Max(1, numberOfChunks / 20) == 0)
                    {
                        OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                        {
                            Progress = (byte)((100 * i) / numberOfChunks),
                            StatusText = string.Format("Block {0} was sent.", i)
                        });
                    }

                    i++;
                }

                // A final 100% event is always raised once the loop ends, even for an empty
                // firmware array, which sends only the header.
                OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                {
                    Progress = 100,
                    StatusText = string.Format("Block {0} was sent.", i)
                });

                client.Close(false);
            }
        }

        /// <summary>
        /// Expands a collection property into parameters. Each item supplies its subgroup id from
        /// the one property marked as the subgroup key, and each of its parameter properties
        /// becomes one entry under the collection attribute's group id. An item that fails is
        /// logged and skipped; parameters of that item added before the failure stay in the list.
        /// </summary>
        private static List<NTGConfigParameter> HandleSubGroupCollection(DLCylinder cylinder, PropertyInfo info)
        {
            List<NTGConfigParameter> parameters = new List<NTGConfigParameter>();
            NTGSubGroupCollectionAttribute subGroupAttr = (NTGSubGroupCollectionAttribute)info.GetCustomAttributes(typeof(NTGSubGroupCollectionAttribute), false)[0];
            // The property value is iterated as a non-generic ICollection, so the property must
            // return a collection type. A null value throws, and ConfigureCylinder's catch handles
            // it.
            ICollection subGroupValue = (ICollection)info.GetValue(cylinder, null);

            foreach (object item in subGroupValue)
            {
                try
                {
                    // Single requires exactly one key property per item; zero or several throw,
                    // and the item is skipped.
                    var keyProp = item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.IsDefined(typeof(NTGSubGroupPropertyAttribute), false)).Single();

                    // The key value is unboxed directly as a byte, so a key property of any other
                    // type throws and skips the item.
                    byte subGroup = (byte)keyProp.GetValue(item, null);

                    ApplicationLogger.LogDebug(string.Format("Subgroup Key Property: {0}", keyProp.Name));
                    ApplicationLogger.LogDebug(string.Format("Subgroup Key Value: {0}", subGroup));
                    foreach (var param in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.IsDefined(typeof(NTGParameterAttribute), false)))
                    {
                        NTGParameterAttribute paramAttr = (NTGParameterAttribute)param.GetCustomAttributes(typeof(NTGParameterAttribute), false)[0];

                        NTGConfigParameter cylParameter = new NTGConfigParameter();
                        // The group id comes from the collection attribute and the subgroup from
                        // the item. For example, group 5 with key 3 gives GID {5, 3}.
                        cylParameter.GID = new byte[] { subGroupAttr.GroupId, subGroup };
                        cylParameter.ItemID = paramAttr.ItemId;
                        cylParameter.ParamType = paramAttr.DataType;
                        cylParameter.DataBytes = paramAttr.DataBytes;

                        object valueObj = param.GetValue(item, null);
                        // A null value is sent as an empty string, where ConfigureCylinder's own
                        // parameter loop would throw instead.
                        if (valueObj == null)
                        {
                            valueObj = String.Empty;
                        }
                        cylParameter.Value = NTGConfigParameter.ConvertValueToByteArray(valueObj.ToString(), cylParameter);

                        parameters.Add(cylParameter);
                        ApplicationLogger.LogDebug(string.Format("Found Parameter: {0}\t{1}", info.Name, valueObj));
                    }
                }
                catch (Exception exc)
                {
                    // Logging instead of rethrowing lets the remaining items of the collection
                    // still be processed.
                    ApplicationLogger.LogError("Could not read cylinder property mapping.", exc);
                }
            } 

            return parameters;
        }

        /// <summary>
        /// Adds each person right to the device with one command per person. It stops with an
        /// exception on the first rejected entry or on cancellation. A null list does nothing.
        /// </summary>
        private void LoadPersons(ICommunication communicationChannel, List<PersonalRight> personRights, uint deviceAddress, CancellationTokenSource cancelationToken)
        {
            NTGCommand command;
            NTGCommand response = null;
            byte[] tempData = null;

            if(personRights != null) 
            {
                using (NTGClient client = new NTGClient(communicationChannel))
                {
                    client.DeviceAddress = deviceAddress;
                    client.Open();
                    for (int i = 0; i < personRights.Count; i++)
                    {
                        command = new NTGCommand();
                        command.DestinationAddress = deviceAddress;
                        command.Code = (UInt16)CommandCodes.DeviceAddPerson;

                        // The card number bytes are reversed into big-endian order and copied to
                        // the start of the 16-byte payload. Any bytes left before index 8 stay
                        // zero.
                        tempData = BitConverter.GetBytes(personRights[i].CardNumber);
                        Array.Reverse(tempData);

                        // Layout: card number from index 0, time plan at 8, flag at 9, valid-from
                        // at 10–12 and valid-until at 13–15.
                        command.Data = new byte[16];
                        Array.Copy(tempData, command.Data, tempData.Length);
                        command.Data[8] = personRights[i].TimePlan;
                        command.Data[9] = personRights[i].Flag;

                        // Validity is sent as minutes since 1997-01-01 00:00, in three big-endian
                        // bytes. For example, 1997-01-02 00:00 is 1440 = 0x000005A0, which is
                        // reversed to {00, 00, 05, A0}; copying from index 1 gives 00 05 A0, and
                        // the top byte is dropped.
                        var diff = personRights[i].ValidFrom - new DateTime(1997, 1, 1);
                        tempData = BitConverter.GetBytes((int)diff.TotalMinutes);
                        Array.Reverse(tempData);
                        Array.Copy(tempData, 1, command.Data, 10, 3);

                        // The end of validity uses the same encoding, written to bytes 13–15.
                        diff = personRights[i].ValidUntil - new DateTime(1997, 1, 1);
                        tempData = BitConverter.GetBytes((int)diff.TotalMinutes);
                        Array.Reverse(tempData);
                        Array.Copy(tempData, 1, command.Data, 13, 3);

                        response = client.SendCommand(command, true);
                        if (response == null)
                        {
                            throw new DLNoResponseException();
                        }

                        // The reply must be exactly one byte. Status 1 (list full) and 2 (EEPROM
                        // write failed) have their own messages; any other non-zero status or
                        // length throws a generic error.
                        if (response.Data.Length == 1)
                        {
                            if (response.Data[0] == 1)
                            {
                                throw new DLInvalidResponseException("Load Person failed.\r\nPerson list is full. Limit of number of persons reached.");
                            }
                            if (response.Data[0] == 2)
                            {
                                throw new DLInvalidResponseException("Load Person failed.\r\nDevice could not save to EEPROM.");
                            }
                            if (response.Data[0] != 0)
                            {
                                throw new DLInvalidResponseException();
                            }
                        }
                        else
                        {
                            throw new DLInvalidResponseException();
                        }

                        // Progress is raised for every twentieth person and always for the last,
                        // whose value is (Count * 100) / Count = 100.
                        if (i % 20 == 0 || i == personRights.Count - 1)
                        {
                            OnLoadingProgressChanged(new LoadingProgressChangedEventArgs()
                            {
                                Progress = Convert.ToByte(((i + 1) * 100) / personRights.Count),
                                StatusText = string.Format("Loading access right {0} of {1}", i, personRights.Count)
                            });
                        }

                        if (cancelationToken.IsCancellationRequested)
                        {
                            throw new DLActionCanceled();
                        }
                    }

                    client.Close(false);
                }
            }
        }

        /// <summary>
        /// Raises LoadingProgressChanged synchronously, so a slow handler delays the next device
        /// command.
        /// </summary>
        private void OnLoadingProgressChanged(LoadingProgressChangedEventArgs args)
        {
            // When no handler is attached, the progress arguments are simply discarded.
            if (LoadingProgressChanged != null)
            {
                LoadingProgressChanged(this, args);
            }
        }
    }
}
