using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Entities;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Exceptions;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Services;
using LORRIVEX.Comms.Devices.NTG;
using LORRIVEX.Comms.Devices.StandIns;
using Xunit;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class GATDL092CommunicationServiceTests : IDisposable
    {
        private readonly NTGDeviceStandIn _dongle = new NTGDeviceStandIn();
        private readonly ICommunication _channel;
        private readonly GATDL092CommunicationService _service;
        private readonly List<LoadingProgressChangedEventArgs> _progress = new List<LoadingProgressChangedEventArgs>();

        public GATDL092CommunicationServiceTests()
        {
            // One channel per test instance serves both the service constructor and every call
            // that takes a channel argument.
            _channel = new CommunicationOptionsTCP { PortNumber = _dongle.Port }.CreateCommsChannel();
            _service = new GATDL092CommunicationService(_channel);
            _service.LoadingProgressChanged += (sender, e) => _progress.Add(e);
        }

        public void Dispose()
        {
            _channel.Close();
            _dongle.Dispose();
        }

        private void Reply(CommandCodes code, params byte[] data)
        {
            _dongle.AddReply((ushort)code, data);
        }

        private List<NTGCommand> Sent(CommandCodes code)
        {
            return _dongle.Received.Where(c => c.Code == (ushort)code).ToList();
        }

        /// <summary>
        /// The card number is made big-endian by reversing BitConverter's output. Then come
        /// 0,0,0,60, the booking code byte and three zero bytes. The 60 decodes to one minute past
        /// the base date asserted in BookingsAreReadFromDoorAndDongle.
        /// </summary>
        private static byte[] Booking(ulong card, byte code)
        {
            return BitConverter.GetBytes(card).Reverse().Concat(new byte[] { 0, 0, 0, 60, code, 0, 0, 0 }).ToArray();
        }

        [Fact]
        public void SetOperationModeSendsModeTypeAndFirmwareFlag()
        {
            _service.SetOperationMode(_channel, DongleWorkingModeEnum.Shifting, DeviceTypeEnum.DL320, true);
            _service.SetOperationMode(_channel, DongleWorkingModeEnum.Standalone);

            // Shifting, DL320 and the true flag give {1,1,1}; Standalone with defaults gives
            // {0,0,0}. A queued status 4 then makes the call throw.
            Assert.Equal(new[] { new byte[] { 1, 1, 1 }, new byte[] { 0, 0, 0 } }, Sent(CommandCodes.DongleSetOperationMode).Select(c => c.Data));
            Reply(CommandCodes.DongleSetOperationMode, 4);
            Assert.Throws<DLInvalidResponseException>(() => _service.SetOperationMode(_channel, DongleWorkingModeEnum.Shifting));
        }

        [Fact]
        public void FirmwareUpdateResultsAreReadUpToTheEndReply()
        {
            // The first byte is a status: 0 continues, 2 ends, 1 and 3 throw the messages below.
            // Bytes 1–2 form a big-endian key, so 0,1,6 gives 262. The last byte selects the text,
            // with 0 giving "" and 130 giving the CRC message.
            Reply(CommandCodes.DongleGetUpdateResults, 0, 0, 5, 0);
            Reply(CommandCodes.DongleGetUpdateResults, 0, 1, 6, 130);
            Reply(CommandCodes.DongleGetUpdateResults, 2, 0, 0, 0);

            List<KeyValuePair<int, string>> results = _service.GetFWUpdateResult(_channel);

            Assert.Equal(new[] { new KeyValuePair<int, string>(5, ""), new KeyValuePair<int, string>(262, "There was an CRC error. Check if update file is not corrupted.") }, results);
            // Each request carries a two-byte index that counts up from 0, including the request
            // answered by the end reply.
            Assert.Equal(new[] { new byte[] { 0, 0 }, new byte[] { 0, 1 }, new byte[] { 0, 2 } }, Sent(CommandCodes.DongleGetUpdateResults).Select(c => c.Data));
            Reply(CommandCodes.DongleGetUpdateResults, 1, 0, 0, 0);
            Assert.Equal("Error reading table", Assert.Throws<DLException>(() => _service.GetFWUpdateResult(_channel)).Message);
            Reply(CommandCodes.DongleGetUpdateResults, 3, 0, 0, 0);
            Assert.Equal("Wrong command message.", Assert.Throws<DLException>(() => _service.GetFWUpdateResult(_channel)).Message);
        }

        [Fact]
        public void AddressListIsDeletedAndLoaded()
        {
            _service.DeleteAddressList(_channel);
            // Payloads are the address as four big-endian bytes followed by a two-byte value, for
            // example 0x0506 → 5,6.
            _service.LoadAddressList(_channel, 0x01020304, 0x0506u);
            _service.LoadAddressList(_channel, 0xA1B2C3D4u, (ushort)0x0708);

            Assert.Single(Sent(CommandCodes.DongleDeleteAddressList));
            Assert.Equal(new[] { new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 0xA1, 0xB2, 0xC3, 0xD4, 7, 8 } }, Sent(CommandCodes.DongleLoadAddresses).Select(c => c.Data));
            Reply(CommandCodes.DongleLoadAddresses, 1);
            Assert.Throws<DLInvalidResponseException>(() => _service.LoadAddressList(_channel, 1, 2u));
        }

        [Fact]
        public void DeviceInformationIsRead()
        {
            // Replies are consumed in call order. Byte 6 = 2 gives DL350DL360. Bytes 6–7 give
            // 0x012C = 300 and then 7. The one-byte replies are too short, so GetDeviceAddress
            // throws while TryGetDeviceAddress returns -1.
            Reply(CommandCodes.DongleConfiguration, 0, 0, 0, 0, 0, 0, 2);
            Reply(CommandCodes.DongleConfiguration, 0, 0, 0, 0, 0, 0, 0x01, 0x2C);
            Reply(CommandCodes.DongleConfiguration, 0, 0, 0, 0, 0, 0, 0x00, 0x07);
            Reply(CommandCodes.DongleConfiguration, 0);
            Reply(CommandCodes.DongleConfiguration, 0);
            // Only one disconnect reply is queued, so the second DisconnectDeviceFromDongle call
            // is expected to return false.
            Reply(CommandCodes.DConfigDisconnectFromDongle, 0, 1);
            Reply(CommandCodes.GetFirmwareVersion, 0, 7);
            // The serial number is read from the last bytes: 0x3039 = 12345.
            Reply(CommandCodes.DConfigGetSerialNumber, 0, 0, 0, 0x30, 0x39);

            Assert.Equal(DeviceTypeEnum.DL350DL360, _service.GetDeviceType(_channel));
            Assert.Equal(300, _service.GetDeviceAddress(_channel));
            Assert.Equal(7, _service.TryGetDeviceAddress(_channel));
            Assert.Throws<DLInvalidResponseException>(() => _service.GetDeviceAddress(_channel));
            Assert.Equal(-1, _service.TryGetDeviceAddress(_channel));
            Assert.True(_service.DisconnectDeviceFromDongle(_channel, 12));
            Assert.False(_service.DisconnectDeviceFromDongle(_channel, 12));
            Assert.Equal(7, _service.GetFirmwareVersion(_channel, 12));
            Assert.Equal(12345, _service.GetSerialNumber(_channel, 12));

            // GetDeviceType requests with {0,0,4}.
            Assert.Equal(new byte[] { 0, 0, 4 }, Sent(CommandCodes.DongleConfiguration)[0].Data);
            // The address passed to the device-level calls becomes each command's
            // DestinationAddress.
            Assert.Equal(new uint[] { 12, 12 }, Sent(CommandCodes.DConfigDisconnectFromDongle).Select(c => c.DestinationAddress));
            Assert.Equal(12u, Sent(CommandCodes.DConfigGetSerialNumber).Single().DestinationAddress);
        }

        [Fact]
        public void RepliesTooShortForTheirValueAreRefused()
        {
            // Each reply here is one byte short of the ones in DeviceInformationIsRead. The type
            // falls back to Unknown, while the serial number read throws.
            Reply(CommandCodes.DongleConfiguration, 0, 0, 0, 0, 0, 0);
            Reply(CommandCodes.DConfigGetSerialNumber, 0, 0, 0x30, 0x39);

            Assert.Equal(DeviceTypeEnum.Unknown, _service.GetDeviceType(_channel));
            Assert.Throws<DLInvalidResponseException>(() => _service.GetSerialNumber(_channel, 12));
        }

        [Fact]
        public void DateTimeAndAddressAreSet()
        {
            _service.SetDateAndTime(_channel, new DateTime(2027, 5, 6, 7, 8, 9), 3);
            _service.SetAddress(_channel, 3, 0x0102);

            NTGCommand time = Sent(CommandCodes.DConfigSetDateTime).Single();
            Assert.Equal(3u, time.DestinationAddress);
            // The year goes little-endian (2027 = 0x07EB), then month, day, day of week, hour,
            // minute and second.
            Assert.Equal(new byte[] { 0xEB, 0x07, 5, 6, (byte)DayOfWeek.Thursday, 7, 8, 9 }, time.Data);
            // The new address 0x0102 ends the payload as 1,2.
            Assert.Equal(new byte[] { 0, 0, 0, 2, 1, 2 }, Sent(CommandCodes.DConfigSetAddress).Single().Data);
        }

        /// <summary>
        /// The fixture holds one time plan, one day plan, groups 1 and 10, one special day, blocked
        /// card 4711 and one personal right for card 99.
        /// </summary>
        private DLCylinder Cylinder(DLOperationMode mode)
        {
            DLCylinder cylinder = new DLCylinder { Address = 9, OperationMode = mode };
            cylinder.TimePlans.Add(new DLTimePlan { PlanNumber = 2, DayPlanNumbers = "010203040506070809101112" });
            cylinder.DayPlans.Add(new DLDayPlan { PlanNumber = 3, Interval1And2 = "08001200FF13001700FF" });
            cylinder.AssignGroup(1);
            cylinder.AssignGroup(10);
            cylinder.AddSpecialday(new DateTime(DateTime.Now.Year, 12, 24), SpecialDayType.Specialday1);
            cylinder.BlockedCards.Add(4711);
            cylinder.PersonalRights.Add(new PersonalRight { CardNumber = 99, TimePlan = 2, Flag = 1, ValidFrom = new DateTime(1997, 1, 1, 0, 1, 0), ValidUntil = new DateTime(1997, 1, 2) });
            return cylinder;
        }

        [Fact]
        public void CylinderIsConfigured()
        {
            _service.ConfigureCylinder(_channel, Cylinder(DLOperationMode.ReadOnly), new CancellationTokenSource());

            Assert.Single(Sent(CommandCodes.InitializeCylinder));
            Assert.Single(Sent(CommandCodes.DeviceDeleteAllPerson));
            List<byte[]> parameters = _dongle.Received.Where(c => c.Code == (ushort)NTGCommands.SET_CONFIGURATION_PARAMETER).Select(c => c.Data).ToList();
            // Every parameter write is counted, and 31 are expected for this fixture.
            Assert.Equal(17 + 1 + 5 + 8, parameters.Count);
            Assert.Contains(new byte[] { 2, 0, 0, 0, 2, 0, 9 }, parameters); // Address, a WORD
            // Digit pairs of DayPlanNumbers are packed one pair per byte as hex nibbles, so "10"
            // becomes 0x10 and "09" becomes 9.
            Assert.Contains(new byte[] { 2, 2, 2, 0, 5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0x10, 0x11, 0x12 }, parameters); // time plan 2
            // "08001200FF13001700FF" packs the same way, pair by pair, into
            // 8,0,0x12,0,0xFF,0x13,0,0x17,0,0xFF.
            Assert.Contains(new byte[] { 2, 3, 3, 0, 5, 8, 0, 0x12, 0, 0xFF, 0x13, 0, 0x17, 0, 0xFF }, parameters); // day plan 3
            // Groups form a bitmask with the most significant bit first: group 1 is 0x80 of byte
            // 0, and group 10 is the second bit (0x40) of byte 1.
            Assert.Contains(new byte[] { 2, 1, 0, 0, 5, 0x80, 0x40, 0, 0, 0, 0, 0, 0 }, parameters); // groups 1 and 10
            List<NTGCommand> specialDays = Sent(CommandCodes.SetSpecialDays);
            Assert.Equal(60, specialDays.Count);
            Assert.Equal((byte)'8', specialDays[11].Data[2 + 24]);
            // Card 4711 is 0x1267, sent as eight big-endian bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x12, 0x67 }, Sent(CommandCodes.AddBlacklistEntry).Single().Data);
            NTGCommand person = Sent(CommandCodes.DeviceAddPerson).Single();
            Assert.Equal(9u, person.DestinationAddress);
            // The person payload starts with card 99 in eight big-endian bytes, followed by time
            // plan 2 and flag 1.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 99, 2, 1, 0, 0, 1, 0, 0x05, 0xA0 }, person.Data);
            // Progress events reach 100 by the end of the configuration.
            Assert.Equal(100, _progress.Max(p => p.Progress));
        }

        /// <summary>
        /// Checks the standalone and blacklist paths, a cancelled run, and a blacklist large enough
        /// to need many commands.
        /// </summary>
        [Fact]
        public void CylinderModesBlacklistAndCancelling()
        {
            DLCylinder cylinder = Cylinder(DLOperationMode.Standalone);
            cylinder.IgnoreBlackListEnabled = true;

            _service.ConfigureCylinder(_channel, cylinder, new CancellationTokenSource());

            // With IgnoreBlackListEnabled set in Standalone mode, neither blacklist entries nor
            // persons are sent.
            Assert.Empty(Sent(CommandCodes.AddBlacklistEntry));
            Assert.Empty(Sent(CommandCodes.DeviceAddPerson));

            CancellationTokenSource cancel = new CancellationTokenSource();
            // An already-cancelled token makes ConfigureCylinder throw DLActionCanceled.
            cancel.Cancel();
            Assert.Throws<DLActionCanceled>(() => _service.ConfigureCylinder(_channel, cylinder, cancel));

            cylinder.IgnoreBlackListEnabled = false;
            // 256 extra cards plus 4711 give 257 entries, one command each. The 60-second token
            // leaves room for that many round trips.
            for (ulong card = 1; card <= 256; card++)
                cylinder.BlockedCards.Add(card);
            _service.ConfigureCylinder(_channel, cylinder, new CancellationTokenSource(TimeSpan.FromSeconds(60)));
            Assert.Equal(257, Sent(CommandCodes.AddBlacklistEntry).Count);
        }

        [Fact]
        public void CylinderConfigurationErrorsReachTheCaller()
        {
            DLCylinder cylinder = Cylinder(DLOperationMode.Standalone);
            // Group 600 is expected to raise DLException before InitializeCylinder is sent.
            cylinder.AssignGroup(600);

            Assert.Throws<DLException>(() => _service.ConfigureCylinder(_channel, cylinder, new CancellationTokenSource()));
            Assert.Empty(Sent(CommandCodes.InitializeCylinder));

            // A status 2 on deleting persons throws before any configuration parameter is written.
            Reply(CommandCodes.DeviceDeleteAllPerson, 2);
            Assert.Throws<DLInvalidResponseException>(() => _service.ConfigureCylinder(_channel, Cylinder(DLOperationMode.Standalone), new CancellationTokenSource()));
            Assert.DoesNotContain(_dongle.Received, c => c.Code == (ushort)NTGCommands.SET_CONFIGURATION_PARAMETER);
        }

        [Fact]
        public void PersonsAndDongleMemoryAreDeleted()
        {
            // DeleteAllPerson takes an opened NTGClient, and its DeviceAddress 4 becomes the
            // command's destination.
            NTGClient client = new NTGClient(_channel) { DeviceAddress = 4 };
            client.Open();
            _service.DeleteAllPerson(client);
            _service.DeleteDongleMemory(_channel);
            // These replies are queued after the first, successful call. Status 1 and 2 then map
            // to the two messages asserted below.
            Reply(CommandCodes.DongleDeleteMemory, 1);
            Reply(CommandCodes.DongleDeleteMemory, 2);

            Assert.Equal(4u, Sent(CommandCodes.DeviceDeleteAllPerson).Single().DestinationAddress);
            Assert.Equal("Dongle could not erase memory. Probably there is a hardware issue.", Assert.Throws<DLInvalidResponseException>(() => _service.DeleteDongleMemory(_channel)).Message);
            Assert.Equal("Could not erase memory of dongle because there are bookings left.", Assert.Throws<DLInvalidResponseException>(() => _service.DeleteDongleMemory(_channel)).Message);
        }

        [Fact]
        public void StandaloneResultsAreParsed()
        {
            // After two leading zero bytes come the address (5) and error code (3). Then follow
            // the year little-endian (0x07EA = 2026), month, day, day of week, hour, minute and
            // second. The last four bytes form the hex DownloadKey. A reply of {1} ends the list.
            Reply(CommandCodes.DongleGetStandaloneConfigurationResult, 0, 0, 5, 3, 0xEA, 0x07, 11, 12, 4, 13, 14, 15, 0x30, 0x31, 0xAB, 0xCD);
            Reply(CommandCodes.DongleGetStandaloneConfigurationResult, 0, 0, 6, 0, 0xEA, 0x07, 11, 12, 4, 13, 14, 16, 0x30, 0x31, 0xAB, 0xCE);
            Reply(CommandCodes.DongleGetStandaloneConfigurationResult, 1);

            List<StandaloneConfigurationResult> results = _service.GetStandaloneConfigurationResult(_channel);
            StandaloneConfigurationResult result = results[0];

            Assert.Equal(5, result.AddressOfConfiguredLock);
            Assert.Equal(3, result.ErrorCode);
            Assert.Equal(new DateTime(2026, 11, 12, 13, 14, 15), result.ConfiguredAt);
            Assert.Equal("3031ABCD", result.DownloadKey);
            Assert.Equal(6, results[1].AddressOfConfiguredLock);
            Assert.Equal(new[] { new byte[] { 0, 0 }, new byte[] { 0, 1 }, new byte[] { 0, 2 } }, Sent(CommandCodes.DongleGetStandaloneConfigurationResult).Select(c => c.Data));
        }

        [Fact]
        public void BookingsAreReadFromDoorAndDongle()
        {
            // Door bookings are keyed by the door address passed in (5), and the reply {1} ends
            // the read.
            Reply(CommandCodes.DeviceGETBookings, Booking(11, (byte)'K'));
            Reply(CommandCodes.DeviceGETBookings, 1);
            // Dongle bookings are grouped by the third AddReply argument: 7 collects A and C, and
            // 8 collects B.
            _dongle.AddReply((ushort)CommandCodes.DongleGETBookings, Booking(21, (byte)'A'), 7);
            _dongle.AddReply((ushort)CommandCodes.DongleGETBookings, Booking(22, (byte)'B'), 8);
            _dongle.AddReply((ushort)CommandCodes.DongleGETBookings, Booking(23, (byte)'C'), 7);
            Reply(CommandCodes.DongleGETBookings, 1);

            GetBookingsResult door = _service.GetBookingsFromDoor(_channel, 5);
            GetBookingsResult dongle = _service.GetBookingsFromDongle(_channel);

            Assert.True(door.Successful);
            Assert.Equal(11UL, door.Bookings[5].Single().CardNumber);
            Assert.Equal(new DateTime(1997, 1, 1, 0, 1, 0), door.Bookings[5].Single().BookingDate);
            Assert.True(dongle.Successful);
            Assert.Equal(new[] { 'A', 'C' }, dongle.Bookings[7].Select(b => b.BookingCode));
            Assert.Equal(22UL, dongle.Bookings[8].Single().CardNumber);
            // The fourth request, answered by the end reply, carries index 3.
            Assert.Equal(new byte[] { 0, 3 }, Sent(CommandCodes.DongleGETBookings)[3].Data);

            // The reply {1,2,3} makes the door read return an unsuccessful result rather than
            // throwing.
            Reply(CommandCodes.DeviceGETBookings, 1, 2, 3);
            Assert.False(_service.GetBookingsFromDoor(_channel, 5).Successful);
        }

        [Fact]
        public void BootloaderAndFirmwareUpdate()
        {
            // 667 bytes, which is 20 full 32-byte blocks plus 27 bytes.
            byte[] firmware = Enumerable.Range(0, 21 * 32 - 5).Select(i => (byte)i).ToArray();

            _service.EnterExitBootloader(_channel, true, 1);
            _service.EnterExitBootloader(_channel, false, 1);
            _service.UpdateFirmware(_channel, new byte[] { 0xAA, 0xBB }, firmware, 1);

            Assert.Single(Sent(CommandCodes.EnterBootLoader));
            Assert.Single(Sent(CommandCodes.ExitBootLoader));
            List<byte[]> blocks = Sent(CommandCodes.LoadFirmwareBlock).Select(c => c.Data).ToList();
            // Block 1 carries the header {0xAA,0xBB}, and blocks 2..22 carry the firmware. The
            // first 21 hold 32 bytes each, and block 22 holds the last 27.
            Assert.Equal(22, blocks.Count);
            Assert.Equal(new byte[] { 0, 1, 0xAA, 0xBB }, blocks[0]);
            Assert.Equal(new byte[] { 0, 2 }.Concat(firmware.Take(32)), blocks[1]);
            Assert.Equal(new byte[] { 0, 22 }.Concat(firmware.Skip(640)), blocks[21]);
            Assert.Equal(100, _progress.Last().Progress);
            // A status 1 reply to entering the bootloader throws.
            Reply(CommandCodes.EnterBootLoader, 1);
            Assert.Throws<DLInvalidResponseException>(() => _service.EnterExitBootloader(_channel, true, 1));
        }

        [Fact]
        public void FirmwareUnderTwentyBlocksIsSentWhole()
        {
            // 100 bytes give the header block plus data blocks of 32, 32, 32 and 4 bytes.
            byte[] firmware = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();

            _service.UpdateFirmware(_channel, new byte[] { 0xAA }, firmware, 1);

            List<byte[]> blocks = Sent(CommandCodes.LoadFirmwareBlock).Select(c => c.Data).ToList();
            Assert.Equal(5, blocks.Count);
            Assert.Equal(new byte[] { 0, 5 }.Concat(firmware.Skip(96)), blocks[4]);
            // Five blocks yield progress steps of 25 from 0 to 100.
            Assert.Equal(new byte[] { 0, 25, 50, 75, 100 }, _progress.Select(p => p.Progress));
        }

        [Fact]
        public void SilentDongleGivesNoResponseException()
        {
            // A null reply leaves the command unanswered, which is expected to surface as
            // DLNoResponseException.
            Reply(CommandCodes.DongleDeleteAddressList, null);

            Assert.Throws<DLNoResponseException>(() => _service.DeleteAddressList(_channel));
        }
    }
}
