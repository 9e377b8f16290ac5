// Stand-in for the G7 side lock, a device: LORRIVEX.Comms.Devices.G7 SideLockCommunication holds
// the group names it is given and keeps the parameters written to it.
using System.Collections.Generic;
using LORRIVEX.Comms.Devices.G7.Helpers;

namespace LORRIVEX.Comms.Devices.G7.Helpers
{
    /// <summary>
    /// A configuration value addressed by group path and item.
    /// </summary>
    public class ConfigurationParameter
    {
        public List<int> GID { get; set; }
        public byte ItemId { get; set; }
        public object Value { get; set; }
    }
}

namespace LORRIVEX.Comms.Devices.G7.Communication
{
    /// <summary>
    /// The connection to a G7 side lock.
    /// </summary>
    public class SideLockCommunication
    {
        private readonly Dictionary<List<int>, string> _groupNames;

        public SideLockCommunication(Dictionary<List<int>, string> groupNames)
        {
            _groupNames = groupNames;
            IsConnected = true;
        }

        public bool IsConnected { get; set; }

        /// <summary>What WriteConfiguration received, in order.</summary>
        public List<ConfigurationParameter> Written { get; } = new List<ConfigurationParameter>();

        /// <summary>Values the side lock does not accept; writing one fails.</summary>
        public List<object> RefusedValues { get; } = new List<object>();

        public Dictionary<List<int>, string> GetConfigurationGroupNames()
        {
            return _groupNames;
        }

        public bool WriteConfiguration(ConfigurationParameter parameter)
        {
            Written.Add(parameter);
            return IsConnected && !RefusedValues.Contains(parameter.Value);
        }
    }
}
