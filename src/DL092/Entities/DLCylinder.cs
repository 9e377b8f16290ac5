/*
 * Holds one cylinder device's settings as an entity that raises property-change notifications
 * through the inherited OnPropertyChanged whenever a setter runs. Most scalar settings carry
 * NTGParameter attributes, and the time and day plan lists carry NTGSubGroupCollection attributes;
 * other code reads these, since none is read here. Special days are kept in a private list that
 * changes only through AddSpecialday and RemoveSpecialDay and is read back as a copy. Group
 * membership is stored as a comma-separated string of numeric ids, rebuilt by AssignGroup,
 * RemoveGroup and ClearGroups. The other lists are exposed directly, so callers can change them in
 * place without raising any notification.
 */
namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Entities
{
    using LORRIVEX.Comms.DeviceConfiguration.DL092.Attributes;
    using LORRIVEX.Comms.DeviceConfiguration.DL092.Helpers;
    using LORRIVEX.Comms.Devices.NTG.Business;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;

    public class DLCylinder : NotifyPropertyChangedBase
    {
        #region fields
        private byte _versionHotelMode = 0;
        private bool _changeVersionHotelMode = false;
        private IList<PersonalRight> _personalRights = new List<PersonalRight>();
        private IList<DLBooking> _bookings = new List<DLBooking>();
        /// <summary>
        /// Starts empty, so the first AssignGroup splits it into zero entries and the result holds
        /// only the new id.
        /// </summary>
        private string _assignedGroups = string.Empty;
        private IList<DLDayPlan> _dayPlans = new List<DLDayPlan>();
        private IList<DLTimePlan> _timePlans = new List<DLTimePlan>();
        private IList<ulong> _blockedCards = new List<ulong>();
        /// <summary>
        /// Nothing outside this class can reach this list directly, because the SpecialDays
        /// property hands out a copy and its setter is private.
        /// </summary>
        private IList<SpecialDayInfo> _specialDays = new List<SpecialDayInfo>();
        private bool _isLegicPrimeEnabled;
        private bool _isIso14443AEnabled;
        private bool _isIso14443BEnabled;
        private bool _isInsideEnabled;
        private bool _isLegicAdvantEnabled;
        private bool _isIso15693Enabled;
        private bool _ignoreBlackListEnabled;
        private bool _isRFIDWakeupEnabled;
        private bool _isFelicaEnabled;
        private uint _siteNumber;
        /// <summary>
        /// Starts at 0, which is below the range the Address setter enforces. A cylinder whose
        /// address was never set therefore reports 0.
        /// </summary>
        private ushort _address;
        private byte _SubSiteNumber;
        private bool _IsSilentModeEnabled;
        private bool _isAlwaysOpen;
        /// <summary>
        /// Non-zero default; the setter below applies no range check.
        /// </summary>
        private int _fileDownloadKey = 808464432;
        private bool _isIgnoreSpecialDaysEnabled;
        private byte _openingTime;
        private byte _generallyOpenPlanNumber;
        private bool _isDaylightSavingEnabled;
        private bool _isRadioWakeUpEnabled;
        private string _name;
        private DLOperationMode _operationMode;
        private string _serialNumber;
        private DeviceTypeEnum _deviceType;
        #endregion

        [NTGParameter(0, 0, 5, NTGConfigurationDataType.UInt32, 4)]
        public virtual int FileDownloadKey
        {
            get
            {
                return this._fileDownloadKey;
            }
            set
            {
                // The equality guard means assigning the current value raises no notification.
                // Many setters further down have no such guard and notify on every assignment.
                if (this._fileDownloadKey != value)
                {
                    this._fileDownloadKey = value;
                    this.OnPropertyChanged("FileDownloadKey");
                }
            }
        }

        public virtual DeviceTypeEnum DeviceType
        {
            get
            {
                return this._deviceType;
            }
            set
            {
                if (this._deviceType != value)
                {
                    this._deviceType = value;
                    this.OnPropertyChanged("DeviceType");
                }
            }
        }

        public virtual string SerialNumber
        {
            get
            {
                return this._serialNumber;
            }
            set
            {
                // String inequality in C# compares contents, so assigning an equal but separate
                // string instance does not notify.
                if (this._serialNumber != value)
                {
                    this._serialNumber = value;
                    this.OnPropertyChanged("SerialNumber");
                }
            }
        }

        public virtual ReadOnlyCollection<SpecialDayInfo> SpecialDays
        {
            // Each read builds a new list from the backing list and wraps it read-only. A snapshot
            // taken earlier does not reflect later AddSpecialday or RemoveSpecialDay calls, and
            // callers cannot add to or remove from it.
            get { return this._specialDays.ToList().AsReadOnly(); }
            private set { this._specialDays = value; this.OnPropertyChanged("SpecialDays"); }
        }

        public virtual IList<ulong> BlockedCards
        {
            get { return this._blockedCards; }
            // Returns the live list. Adding or removing cards through it raises no notification;
            // only assigning a whole new list does.
            set { this._blockedCards = value; this.OnPropertyChanged("BlockedCards"); }
        }

        [Browsable(false)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 7, 0, NTGConfigurationDataType.UInt8, 1)]
        public virtual byte VersionHotelMode
        {
            get { return this._versionHotelMode; }
            set
            {
                // No equality guard here, so every assignment raises VersionHotelMode, even with
                // the same value.
                this._versionHotelMode = value;
                this.OnPropertyChanged("VersionHotelMode");
            }
        }

        public virtual bool ChangeVersionHotelMode
        {
            get { return this._changeVersionHotelMode; }
            set
            {
                this._changeVersionHotelMode = value;
                this.OnPropertyChanged("ChangeVersionHotelMode");
            }
        }

        public virtual IList<PersonalRight> PersonalRights
        {
            get { return this._personalRights; }
            set { this._personalRights = value; this.OnPropertyChanged("PersonalRights"); }
        }

        public virtual IList<DLBooking> Bookings
        {
            get { return this._bookings; }
            set { this._bookings = value; this.OnPropertyChanged("Bookings"); }
        }

        public virtual int RecId { get; protected set; }

        [NTGSubGroupCollection(2)]
        public virtual IList<DLTimePlan> TimePlans
        {
            get { return this._timePlans; }
            private set { this._timePlans = value; this.OnPropertyChanged("TimePlans"); }
        }

        public virtual string AssignedGroups
        {
            get { return this._assignedGroups; }
            // With a private setter, the string is only ever empty or built by the String.Join
            // calls below. The UInt16.Parse calls in AssignGroup and RemoveGroup rely on every
            // entry being a numeric id.
            private set { this._assignedGroups = value; this.OnPropertyChanged("AssignedGroups"); }
        }

        [NTGSubGroupCollection(3)]
        public virtual IList<DLDayPlan> DayPlans
        {
            get { return this._dayPlans; }
            private set { this._dayPlans = value; this.OnPropertyChanged("DayPlans"); }
        }

        public virtual DLOperationMode OperationMode
        {
            get { return this._operationMode; }
            set { this._operationMode = value; this.OnPropertyChanged("OperationMode"); }
        }

        [NTGParameter(0, 1, 4, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsDaylightSavingEnabled
        {
            get { return this._isDaylightSavingEnabled; }
            set
            {
                if (this._isDaylightSavingEnabled != value)
                {
                    this._isDaylightSavingEnabled = value;
                    this.OnPropertyChanged("IsDaylightSavingEnabled");
                }
            }
        }

        [NTGParameter(0, 4, 8, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsRadioWakeUpEnabled
        {
            get { return this._isRadioWakeUpEnabled; }
            set
            {
                if (this._isRadioWakeUpEnabled != value)
                {
                    this._isRadioWakeUpEnabled = value;
                    this.OnPropertyChanged("IsRadioWakeUpEnabled");
                }
            }
        }

        [NTGParameter(0, 1, 0, NTGConfigurationDataType.UInt8, 1)]
        public virtual byte OperationModeByte
        {
            // Derived by casting the enum to byte, with no backing field or setter. Changing
            // OperationMode raises only "OperationMode", not a notification for this property.
            get { return (byte)this.OperationMode; }
        }
        #region RF technologies parameters

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 0, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsRFIDWakeupEnabled
        {
            get { return this._isRFIDWakeupEnabled; }
            set { this._isRFIDWakeupEnabled = value; this.OnPropertyChanged("IsRFIDWakeupEnabled"); }
        }

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 1, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsLegicPrimeEnabled
        {
            get { return this._isLegicPrimeEnabled; }
            set { this._isLegicPrimeEnabled = value; this.OnPropertyChanged("IsLegicPrimeEnabled"); }
        }

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 2, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsLegicAdvantEnabled
        {
            get { return this._isLegicAdvantEnabled; }
            set { this._isLegicAdvantEnabled = value; this.OnPropertyChanged("IsLegicAdvantEnabled"); }
        }

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 3, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsISO14443AEnabled
        {
            get { return this._isIso14443AEnabled; }
            set { this._isIso14443AEnabled = value; this.OnPropertyChanged("IsISO14443AEnabled"); }
        }

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 6, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsIso14443BEnabled
        {
            get { return this._isIso14443BEnabled; }
            set { this._isIso14443BEnabled = value; this.OnPropertyChanged("IsIso14443BEnabled"); }
        }

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 5, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsInsideEnabled
        {
            get { return this._isInsideEnabled; }
            set { this._isInsideEnabled = value; this.OnPropertyChanged("IsInsideEnabled"); }
        }

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 4, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsIso15693Enabled
        {
            get { return this._isIso15693Enabled; }
            set { this._isIso15693Enabled = value; this.OnPropertyChanged("IsIso15693Enabled"); }
        }

        public virtual bool IgnoreBlackListEnabled
        {
            get { return this._ignoreBlackListEnabled; }
            set { this._ignoreBlackListEnabled = value; this.OnPropertyChanged("IgnoreBlackListEnabled"); }
        }

        [Browsable(true)]
        [Category("Cylinder Settings")]
        [NTGParameter(0, 4, 7, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsFelicaEnabled
        {
            get { return this._isFelicaEnabled; }
            set { this._isFelicaEnabled = value; this.OnPropertyChanged("IsFelicaEnabled"); }
        }

        #endregion

        #region configuration parameters

        [NTGParameter(0, 0, 0, NTGConfigurationDataType.UInt11, 2)]
        public virtual ushort Address
        {
            get { return this._address; }
            set
            {
                // The range check runs before the field is written. An out-of-range value such as
                // 0 or 2048 throws and leaves the old address in place, with no notification. 2047
                // is the largest value 11 bits can hold, matching the UInt11 type in the
                // attribute.
                if (value < 1 || value > 2047) { throw new ArgumentException("The address must be in a range of 1 to 2047, including the given boundaries."); }
                this._address = value;
                this.OnPropertyChanged("Address");
            }
        }

        public virtual uint SiteNumber
        {
            get { return this._siteNumber; }
            set { this._siteNumber = value; this.OnPropertyChanged("SiteNumber"); }
        }

        public virtual byte SubSiteNumber
        {
            get { return this._SubSiteNumber; }
            set { this._SubSiteNumber = value; this.OnPropertyChanged("SubSiteNumber"); }
        }

        [NTGParameter(0, 1, 1, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsSilentModeEnabled
        {
            get { return this._IsSilentModeEnabled; }
            set { this._IsSilentModeEnabled = value; this.OnPropertyChanged("IsSilentModeEnabled"); }
        }

        public virtual bool IsAlwaysOpen
        {
            get { return this._isAlwaysOpen; }
            set { this._isAlwaysOpen = value; this.OnPropertyChanged("IsAlwaysOpen"); }
        }

        [NTGParameter(0, 1, 3, NTGConfigurationDataType.Bool, 1)]
        public virtual bool IsIgnoreSpecialDaysEnabled
        {
            get { return this._isIgnoreSpecialDaysEnabled; }
            set { this._isIgnoreSpecialDaysEnabled = value; this.OnPropertyChanged("IsIgnoreSpecialDaysEnabled"); }
        }

        [NTGParameter(0, 2, 0, NTGConfigurationDataType.UInt8, 1)]
        public virtual byte OpeningTime
        {
            get { return this._openingTime; }
            set { this._openingTime = value; this.OnPropertyChanged("OpeningTime"); }
        }

        [NTGParameter(0, 3, 0, NTGConfigurationDataType.UInt8, 1)]
        public virtual byte GenerallyOpenPlanNumber
        {
            get { return this._generallyOpenPlanNumber; }
            set { this._generallyOpenPlanNumber = value; this.OnPropertyChanged("GenerallyOpenPlanNumber"); }
        }

        #endregion

        public virtual string Name
        {
            get { return this._name; }
            set { this._name = value; this.OnPropertyChanged("Name"); }
        }

        #region methods

        public virtual void AddSpecialday(DateTime date, SpecialDayType daytype)
        {
            SpecialDayInfo special;

            // if special day is already defined, get it
            if (this._specialDays.Any(x => x.Date.Date == date.Date))
            {
                // ElementAt(0) takes the first entry whose calendar day matches. If several
                // entries share that day, only the first one is updated.
                special = this._specialDays.Where(x => x.Date.Date == date.Date).ElementAt(0);
            }
            // else, create a new one
            else
            {
                // A new entry is added to the list before its fields are set below.
                special = new SpecialDayInfo();
                this._specialDays.Add(special);
            }

            // set member variables
            special.Date = date;
            // Matching above ignores the time of day, but the full argument is stored. A later
            // call for the same day with a different time therefore replaces the stored time as
            // well as the day type.
            special.DayType = daytype;
        }

        public virtual void RemoveSpecialDay(DateTime date)
        {
            // If no entry falls on that calendar day, the method does nothing and the list is left
            // unchanged.
            if (this._specialDays.Any(x => x.Date.Date == date.Date))
            {
                var special = this._specialDays.Where(x => x.Date.Date == date.Date).ElementAt(0);
                // Removes only the first entry whose calendar day matches; any further entries on
                // the same day stay.
                this._specialDays.Remove(special);
            }
        }

        public virtual void AssignGroup(ushort newGroupId)
        {
            IList<ushort> result = new List<ushort>();
            // RemoveEmptyEntries makes an empty AssignedGroups yield no elements, so no empty
            // string reaches UInt16.Parse.
            string[] groupIdStringArray = this.AssignedGroups.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string strGid in groupIdStringArray)
            {
                // Parse throws on text that is not a number or is above 65535. The string is only
                // ever built from ushort values, so stored ids always parse.
                result.Add(UInt16.Parse(strGid));
            }
            // The check compares text forms. A new id already present is not appended, and any
            // duplicate that slips through is still removed by Distinct below.
            if (!groupIdStringArray.Contains(newGroupId.ToString()))
            {
                result.Add(newGroupId);
            }
            // Existing order is kept and a new id is appended. For example, "3,7" plus 5 gives
            // "3,7,5", while "3,7" plus 7 stays "3,7". Either way the AssignedGroups notification
            // is raised, because its setter has no equality guard.
            this.AssignedGroups = String.Join(",", result.Distinct().Select(x => x.ToString()).ToArray());
        }

        public virtual void RemoveGroup(ushort existingGroupId)
        {
            IList<ushort> result = new List<ushort>();
            string[] groupIdStringArray = this.AssignedGroups.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string strGid in groupIdStringArray)
            {
                result.Add(UInt16.Parse(strGid));
            }
            // List.Remove drops only the first occurrence and does nothing if the id is absent.
            // Removing 9 from "3,7" still reassigns "3,7" and raises the notification.
            result.Remove(existingGroupId);
            // Distinct collapses any remaining duplicates, so the rebuilt string lists each id
            // once, in first-seen order.
            this.AssignedGroups = String.Join(",", result.Distinct().Select(x => x.ToString()).ToArray());
        }

        public virtual void ClearGroups()
        {
            // After clearing, the next AssignGroup starts again from an empty list, as with a new
            // cylinder.
            this.AssignedGroups = String.Empty;
        }

        #endregion




    }
}
