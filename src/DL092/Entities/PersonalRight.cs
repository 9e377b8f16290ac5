/*
 * Plain data holder for one card's access right: time plan, validity window and flag.
 */
using System;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Entities
{
    public class PersonalRight
    {
        public DateTime ValidFrom;
        public DateTime ValidUntil;

        public Int64 CardNumber;
        public Byte TimePlan;
        public DateTime Modified;
        public Byte Flag;
    }
}
