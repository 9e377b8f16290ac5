using System;
using System.Text.RegularExpressions;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Attributes;
using LORRIVEX.Comms.Devices.NTG.Business;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Entities
{
    /// <summary>
    ///   Class representing an LockDriver time plan
    /// </summary>
    public class DLTimePlan : NotifyPropertyChangedBase
    {
        #region --== FIELDS ==--

        private byte _planNumber;
        private string _dayPlanNumbers;

        #endregion

        #region --== PROPERTIES ==--

        /// <summary>
        ///   ID in database of this TimePlan
        /// </summary>
        public virtual int RecId { get; protected set; }

        /// <summary>
        ///   Get or sets the assigned day plans for this time plan
        /// </summary>
        [NTGParameter(0x00, NTGConfigurationDataType.Text, 12)]
        public virtual string DayPlanNumbers 
        {
            get
            {
                return _dayPlanNumbers;
            }
            set
            {
                if (value.Length != 24)
                    throw new ArgumentOutOfRangeException("The dayplan numbers must be exactly 24 digits long");
                if (!Regex.Match(value, "[0-9]{24}").Success)
                    throw new ArgumentOutOfRangeException("The dayplan numbers must be in a valid range from 00 to 99 (leading zeros) and be provided for all 12 day types");
                _dayPlanNumbers = value;
                OnPropertyChanged("DayPlanNumbers");
            }
        }

        /// <summary>
        ///   Gets or sets the number of this time plan
        /// </summary>
        [NTGSubGroupProperty]
        public virtual byte PlanNumber
        {
            get
            {
                return _planNumber;
            }
            set
            {
                if (value > 99)
                    throw new ArgumentOutOfRangeException("The timeplan number must be in a range from 1 to 99");
                _planNumber = value;
                OnPropertyChanged("PlanNumber");
            }
        }

        #endregion
    }
}
