/*
 * Collects bookings per device address, both as raw byte arrays and as parsed DLBooking objects,
 * plus a flag for overall success.
 */
using System;
using System.Collections.Generic;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Entities;
using LORRIVEX.Comms.Devices.NTG.Business;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers
{
    public class GetBookingsResult
    {
        public Dictionary<Int32, List<Byte[]>> BookingsRawData { get; set; }
        public Dictionary<Int32, List<DLBooking>> Bookings { get; set; }
        public Boolean Successful { get; set; }

        /// <summary>
        /// Both dictionaries are created here so the Add methods can index them without null
        /// checks.
        /// </summary>
        public GetBookingsResult()
        {
            BookingsRawData = new Dictionary<Int32, List<Byte[]>>();
            Bookings = new Dictionary<Int32, List<DLBooking>>();
        }

        /// <summary>
        /// Creates the list for a new address on first use, then appends; duplicates are kept and
        /// the array reference itself is stored.
        /// </summary>
        public void AddBookingRawData(Int32 deviceAddress, Byte[] rawData)
        {
            if (!BookingsRawData.ContainsKey(deviceAddress))
                BookingsRawData.Add(deviceAddress, new List<Byte[]>());
            BookingsRawData[deviceAddress].Add(rawData);
        }

        /// <summary>
        /// Same pattern as the raw data method: two bookings added for address 5 give Bookings[5] a
        /// two-item list.
        /// </summary>
        public void AddBooking(Int32 deviceAddress, DLBooking booking)
        {
            if (!Bookings.ContainsKey(deviceAddress))
                Bookings.Add(deviceAddress, new List<DLBooking>());
            Bookings[deviceAddress].Add(booking);
        }
    }
}
