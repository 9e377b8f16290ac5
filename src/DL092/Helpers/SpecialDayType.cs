/*
 * Byte-coded special-day kinds: no special day, the seven weekdays from Monday to Sunday, and five
 * numbered special days.
 */
namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers
{
    /// <summary>
    /// Specifies the type of a special day.
    /// </summary>
    public enum SpecialDayType : byte
    {
        NoSpecialDay = 0x30,

        Monday = 0x31,

        Tuesday = 0x32,

        Wednesday = 0x33,

        Thursday = 0x34,

        Friday = 0x35,

        Saturday = 0x36,

        Sunday = 0x37,

        Specialday1 = 0x38,

        Specialday2 = 0x39,

        /// <summary>
        /// Values jump from 0x39 to 0x41 here, so the codes are not contiguous.
        /// </summary>
        Specialday3 = 0x41,

        Specialday4 = 0x42,

        Specialday5 = 0x43,
    }
}
