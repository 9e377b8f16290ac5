// Stands in for the maker's LORRIVEX.Comms.Devices.NTG.Business.NTGConfigurationDataType.
namespace LORRIVEX.Comms.Devices.NTG.Business
{
    /// <summary>
    /// Data types of NTG configuration parameters; the codes follow EmbeddedConfigParameter and G7.
    /// One type carries several names. The order of declaration matters: with more than 32 names,
    /// Enum.ToString picks among equal values by a binary search over the declaration order, and
    /// this order makes it give the upper-case name that the XML mapping switches on.
    /// </summary>
    public enum NTGConfigurationDataType : byte
    {
        Byte = 1,
        BYTE = 1,
        UInt8 = 1,
        WORD = 2,
        Word = 2,
        UInt11 = 2,
        DWord = 3,
        UInt32 = 3,
        DWORD = 3,
        BOOL = 4,
        BOOLEAN = 4,
        Bool = 4,
        HEX_STRING = 5,
        HexString = 5,
        Hex = 5,
        Text = 5,
        String = 6,
        PRINT_STR = 6,
        NumberString = 7,
        NUMBER_STRING = 7,
        UTCTIME = 8,
        DAYS_SINCE = 9,
        DaysSince1ST_2001 = 9,
        SECONDS_SINCE = 10,
        SecondsSinceMidnight = 10,
        Value_List = 11,
        LIST = 11,
        IPAdress = 12,
        IPADDRESS = 12,
        DECIMAL = 13,
        REGEXPRESSION = 14,
        RegularExpression = 14,
        LINE_LIST = 15,
        PvString = 16,
        NamedItem = 17
    }
}
