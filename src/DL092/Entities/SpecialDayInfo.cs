/*
 * Pairs a calendar date with the special day type it has.
 */
using System;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Entities
{
    public class SpecialDayInfo
    {
        public DateTime Date;
        public SpecialDayType DayType;
    }
}
