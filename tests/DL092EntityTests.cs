/*
 * Checks the DL092 entity classes: decoding a booking from raw bytes and writing it as a flex
 * booking string, the special days and group list of a cylinder, the range checks on the cylinder
 * address and on plan fields, the INI form of a standalone configuration result, and
 * G7Comparer.GetUniques.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORRIVEX.Comms.DeviceConfiguration.Configurators.G7;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Entities;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers;
using Xunit;

namespace LORRIVEX.Comms.DeviceConfiguration.Tests
{
    public class DL092EntityTests
    {
        [Fact]
        public void BookingIsReadFromSixteenBytes()
        {
            // Bytes 6 and 7 give the card number 0x3039 = 12345, with zeros before them. Bytes 8
            // to 11 hold 0x0E10 = 3600, which the assert matches to one hour after 1997-01-01.
            // Byte 12 is the booking code 'A', and bytes 12 to 15 come back as OptionalData.
            byte[] data = { 0, 0, 0, 0, 0, 0, 0x30, 0x39, 0x00, 0x00, 0x0E, 0x10, (byte)'A', 1, 2, 3 };

            DLBooking booking = DLBooking.CreateFromByteArray(data);

            Assert.Equal(12345UL, booking.CardNumber);
            Assert.Equal(new DateTime(1997, 1, 1, 1, 0, 0), booking.BookingDate);
            Assert.Equal('A', booking.BookingCode);
            Assert.Equal(new byte[] { (byte)'A', 1, 2, 3 }, booking.OptionalData);
            // The expected string holds the date as 970101010000 and ends with the card number
            // zero-padded.
            Assert.Equal("200000000000000970101010000A00000000100000012345", booking.GetFlexBookingString());
            // Fifteen bytes, one short of the sixteen a booking needs, must be refused.
            Assert.Throws<ArgumentException>(() => DLBooking.CreateFromByteArray(new byte[15]));
        }

        [Fact]
        public void CylinderKeepsOneSpecialDayPerDateAndDistinctGroups()
        {
            DLCylinder cylinder = new DLCylinder();

            // Two entries on 1 May at different times count as one date, and the later call
            // replaces the day type, so two special days remain.
            cylinder.AddSpecialday(new DateTime(2027, 5, 1), SpecialDayType.Sunday);
            cylinder.AddSpecialday(new DateTime(2027, 5, 1, 12, 0, 0), SpecialDayType.Specialday1);
            cylinder.AddSpecialday(new DateTime(2027, 12, 24), SpecialDayType.Specialday2);
            Assert.Equal(2, cylinder.SpecialDays.Count);
            Assert.Equal(SpecialDayType.Specialday1, cylinder.SpecialDays.Single(d => d.Date.Month == 5).DayType);
            cylinder.RemoveSpecialDay(new DateTime(2027, 5, 1));
            Assert.Equal(new DateTime(2027, 12, 24), cylinder.SpecialDays.Single().Date);

            // Assigning 3 twice keeps one entry, and AssignedGroups lists the groups
            // comma-separated in the order they were first assigned.
            cylinder.AssignGroup(3);
            cylinder.AssignGroup(12);
            cylinder.AssignGroup(3);
            Assert.Equal("3,12", cylinder.AssignedGroups);
            cylinder.RemoveGroup(3);
            Assert.Equal("12", cylinder.AssignedGroups);
            cylinder.ClearGroups();
            Assert.Equal(string.Empty, cylinder.AssignedGroups);
        }

        [Fact]
        public void PlansAndCylinderRejectBadIntervalsAndNumbers()
        {
            // 2047 is accepted and 2048 is refused, so the boundary lies at the top of the
            // eleven-bit range.
            DLCylinder cylinder = new DLCylinder { Address = 2047 };
            Assert.Throws<ArgumentException>(() => cylinder.Address = 2048);

            DLDayPlan dayPlan = new DLDayPlan();
            // Twenty characters are accepted, written as two groups of ten such as 08001200FF,
            // while a four-character string and plan number 100 are refused.
            dayPlan.Interval1And2 = "08001200FF13001700FF";
            Assert.Throws<ArgumentOutOfRangeException>(() => dayPlan.Interval3And4 = "0800");
            Assert.Throws<ArgumentOutOfRangeException>(() => dayPlan.PlanNumber = 100);

            DLTimePlan timePlan = new DLTimePlan();
            // DayPlanNumbers takes twelve two-digit numbers in 24 characters; a shorter string or
            // one with a non-digit is refused.
            timePlan.DayPlanNumbers = "010203040506070809101112";
            Assert.Throws<ArgumentOutOfRangeException>(() => timePlan.DayPlanNumbers = "0102");
            Assert.Throws<ArgumentOutOfRangeException>(() => timePlan.DayPlanNumbers = "01020304050607080910111X");
            Assert.Throws<ArgumentOutOfRangeException>(() => timePlan.PlanNumber = 100);
        }

        [Fact]
        public void StandaloneResultIsWrittenAsIniSection()
        {
            // Error code 2 makes the result unsuccessful. ToString writes an INI section headed by
            // the lock address, with the date as yyyyMMddHHmmss and the error code as State, and
            // every line ends with Environment.NewLine.
            StandaloneConfigurationResult result = new StandaloneConfigurationResult
            {
                AddressOfConfiguredLock = 5,
                DownloadKey = "30303030",
                ConfiguredAt = new DateTime(2026, 3, 4, 5, 6, 7),
                ErrorCode = 2
            };

            Assert.False(result.Successful);
            Assert.Equal(string.Join(Environment.NewLine, "[5]", "DownloadKey=30303030", "Date=20260304050607", "State=2", ""), result.ToString());
        }

        [Fact]
        public void GetUniquesKeepsTheFirstOfEqualLists()
        {
            // The lists are compared by content, so the third list equals the first and is
            // dropped. GetUniques keeps the first instance itself and keeps the input order, which
            // puts {12} at index 2.
            List<List<int>> lists = new List<List<int>> { new List<int> { 1 }, new List<int> { 1, 2 }, new List<int> { 1 }, new List<int> { 12 } };

            List<List<int>> uniques = G7Comparer.GetUniques(lists);

            Assert.Equal(3, uniques.Count);
            Assert.Same(lists[0], uniques[0]);
            Assert.Equal(new[] { 12 }, uniques[2]);
        }
    }
}
