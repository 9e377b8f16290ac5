using LORRIVEX.Comms;
using LORRIVEX.Utils;
using LORRIVEX.Comms.Devices;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers
{
    #region DL Operation modes
    /// <summary>
    /// The method of DL programming
    /// </summary>
    public enum DLLoadingMode
    {
        Automatic = 0,
        Manual = 1,
        Dongle = 2
    }

    /// <summary>
    /// The device's operation modes
    /// </summary>
    public enum DLOperationMode : byte
    {
        Installations = 0,
        Standalone = 1,
        ReadWrite = 2,
        Winet = 3,
        Hotel = 4,
        ReadOnly = 5,
        ReadOnlyUID = 6
    }
    #endregion

    #region Device types
    /// <summary>
    /// The device type
    /// </summary>
    public enum DeviceTypeEnum : byte
    {
        /// <summary>
        /// Unknown device type
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// DL320
        /// </summary>
        DL320 = 1,
        /// <summary>
        /// DL350/360
        /// </summary>
        DL350DL360 = 2,
        /// <summary>
        /// DL370
        /// </summary>
        DL370 = 3
    }
    #endregion

    #region Dongle types
    /// <summary>
    /// Indicates in which operations mode the dongle is.
    /// </summary>
    public enum DongleWorkingModeEnum
    {
        Shifting = 0,
        Standalone = 1
    }
    #endregion
}
