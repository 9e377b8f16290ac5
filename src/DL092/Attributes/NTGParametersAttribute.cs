using System;
using LORRIVEX.Comms.Devices.NTG.Business;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Attributes
{
    /// <summary>
    /// Attribute to hold extra communication information about NTG parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NTGParameterAttribute : Attribute
    {
        public byte? GroupId { get; set; }
        public byte? SubGroupId { get; set; }
        public byte ItemId { get; set; }
        public NTGConfigurationDataType DataType { get; set; }
        public byte DataBytes { get; set; }

        /// <summary>
        /// Item Id, data type and length
        /// </summary>
        public NTGParameterAttribute(byte itemId, NTGConfigurationDataType dataType, byte dataBytes)
        {
            ItemId = itemId;
            DataType = dataType;
            DataBytes = dataBytes;
        }

        /// <summary>
        /// Subgroup Id, Item Id, data type and length
        /// </summary>
        public NTGParameterAttribute(byte subGroupId, byte itemId, NTGConfigurationDataType dataType, byte dataBytes)
        {
            SubGroupId = subGroupId;
            ItemId = itemId;
            DataType = dataType;
            DataBytes = dataBytes;
        }

        /// <summary>
        /// Group Id, Subgroup Id, Item Id, data type and length
        /// </summary>
        public NTGParameterAttribute(byte groupId, byte subGroupId, byte itemId, NTGConfigurationDataType dataType, byte dataBytes)
        {
            GroupId = groupId;
            SubGroupId = subGroupId;
            ItemId = itemId;
            DataType = dataType;
            DataBytes = dataBytes;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NTGSubGroupCollectionAttribute : Attribute
    {
        public byte GroupId { get; set; }

        public NTGSubGroupCollectionAttribute(byte groupId)
        {
            GroupId = groupId;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NTGSubGroupPropertyAttribute : Attribute
    {
        public NTGSubGroupPropertyAttribute() { }
    }
}
