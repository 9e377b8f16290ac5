using System;
using System.Text.RegularExpressions;
using LORRIVEX.Comms.DeviceConfiguration.DL092.Attributes;
using LORRIVEX.Comms.Devices.NTG.Business;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Entities
{
    public class DLDayPlan : NotifyPropertyChangedBase
    {
        #region --== FIELDS ==--

        private byte _planNumber;
        private string _interval1And2;
        private string _interval3And4;
        private string _interval5And6;
        private string _interval7And8;
        private string _interval9And10;

        #endregion

        #region --== PROPERTIES ==--

        /// <summary>
        ///   ID in database of this DayPlan
        /// </summary>
        public virtual int RecId { get; protected set; }

        /// <summary>
        ///   Gets or sets the Interval that defines the 1. and 2. day plan interval
        /// </summary>
        [NTGParameter(0x00, NTGConfigurationDataType.Text, 10)]
        public virtual string Interval1And2
        {
            get
            {
                return _interval1And2;
            }
            set
            {
                ValidateDayPlanInterval(value);
                _interval1And2 = value;
                OnPropertyChanged("Interval1And2");
            }
        }

        /// <summary>
        ///   Gets or sets the Interval that defines the 3. and 4. day plan interval
        /// </summary>
        [NTGParameter(0x01, NTGConfigurationDataType.Text, 10)]
        public virtual string Interval3And4
        {
            get
            {
                return _interval3And4;
            }
            set
            {
                ValidateDayPlanInterval(value);
                _interval3And4 = value;
                OnPropertyChanged("Interval3And4");
            }
        }

        /// <summary>
        ///   Gets or sets the Interval that defines the 5. and 6. day plan interval
        /// </summary>
        [NTGParameter(0x02, NTGConfigurationDataType.Text, 10)]
        public virtual string Interval5And6
        {
            get
            {
                return _interval5And6;
            }
            set
            {
                ValidateDayPlanInterval(value);
                _interval5And6 = value;
                OnPropertyChanged("Interval5And6");
            }
        }

        /// <summary>
        ///   Gets or sets the Interval that defines the 7. and 8. day plan interval
        /// </summary>
        [NTGParameter(0x03, NTGConfigurationDataType.Text, 10)]
        public virtual string Interval7And8
        {
            get
            {
                return _interval7And8;
            }
            set
            {
                ValidateDayPlanInterval(value);
                _interval7And8 = value;
                OnPropertyChanged("Interval7And8");
            }
        }

        /// <summary>
        ///   Gets or sets the Interval that defines the 9. and 10. day plan interval
        /// </summary>
        [NTGParameter(0x04, NTGConfigurationDataType.Text, 10)]
        public virtual string Interval9And10
        {
            get
            {
                return _interval9And10;
            }
            set
            {
                ValidateDayPlanInterval(value);
                _interval9And10 = value;
                OnPropertyChanged("Interval9And10");
            }
        }

        /// <summary>
        ///   Gets or sets the number of this day plan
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
                    throw new ArgumentOutOfRangeException("The dayplan number must be in a range from 1 to 99");
                _planNumber = value;
                OnPropertyChanged("PlanNumber");
            }
        }

        #endregion

        #region --== METHODS ==--

        private void ValidateDayPlanInterval(String interval)
        {
            if (!Regex.Match( interval.ToUpper(), "^[0-9]{8}[0-9A-F]{2}[0-9]{8}[0-9A-F]{2}$").Success)
                throw new ArgumentOutOfRangeException("The dayplan interval must match the format specified in the commanets.");
        }

        #endregion
    }
}
