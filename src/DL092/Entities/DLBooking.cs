using System;
using LORRIVEX.Logging;

namespace LORRIVEX.Comms.DeviceConfiguration.DL092.Entities
{
    /// <summary> 
    ///   This class represents an LockDriver Booking which is contains information about access events 
    /// </summary>
    public class DLBooking : NotifyPropertyChangedBase
    {
        #region --== FIELDS ==--

        private byte[] _optionalData;
        private char _bookingCode;
        private DateTime _bookingDate;
        private UInt64 _cardNumber;

        #endregion

        #region --== PROPERTIES ==--

        /// <summary> ID in database of this booking </summary>
        public virtual int RecId { get; protected set; }

        /// <summary>
        ///   Card number of the card used for the access
        /// </summary>
        public virtual UInt64 CardNumber
        {
            get
            {
                return _cardNumber;
            }
            set
            {
                _cardNumber = value;
                OnPropertyChanged("CardNumber");
            }
        }

        /// <summary>
        ///   Date of the access action
        /// </summary>
        public virtual DateTime BookingDate
        {
            get
            {
                return _bookingDate;
            }
            set
            {
                _bookingDate = value;
                OnPropertyChanged("BookingDate");
            }
        }

        /// <summary>
        ///   Booking code
        /// </summary>
        public virtual char BookingCode
        {
            get
            {
                return _bookingCode;
            }
            set
            {
                _bookingCode = value;
                OnPropertyChanged("BookingCode");
            }
        }

        /// <summary>
        ///   Optional booking data
        /// </summary>
        public virtual byte[] OptionalData
        {
            get
            {
                return _optionalData;
            }
            set
            {
                _optionalData = value;
                OnPropertyChanged("OptionalData");
            }
        }

        #endregion

        public static DLBooking CreateFromByteArray(byte[] bookingData)
        {
            byte[] tmp;
            DLBooking newDLBooking = null;
            if (bookingData == null || !(bookingData.Length == 16))
                throw new ArgumentException("The passed byte array muste be exactly 16 bytes long according to the documentation.");
            try
            {
                tmp = new byte[8];
                Array.Copy(bookingData, 0, tmp, 0, 8);
                Array.Reverse(tmp);
                newDLBooking = new DLBooking();
                newDLBooking.CardNumber = BitConverter.ToUInt64(tmp, 0);
                newDLBooking.BookingCode = (char)bookingData[12];
                tmp = new byte[4];
                Array.Copy(bookingData, 12, tmp, 0, 4);
                newDLBooking.OptionalData = tmp;
                tmp = new byte[4];
                Array.Copy(bookingData, 8, tmp, 0, 4);
                Array.Reverse(tmp);
                newDLBooking.BookingDate = new DateTime(1997, 1, 1).AddSeconds(BitConverter.ToUInt32(tmp, 0));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(String.Format("Could not create booking from byte array: {0}", BitConverter.ToString(bookingData)), ex);
            }
            return newDLBooking;
        }

        /// <summary>
        /// This method returns an entry that descibes 'this' booking to be used in a Flex-DLL.
        /// </summary>
        /// <returns>String that can be used as an entry in a Flex-DLL.</returns>
        public virtual string GetFlexBookingString()
        {
            string result = String.Format("200000000000000{0:yyMMddHHmmss}{1}000000001{2}", BookingDate, BookingCode.ToString(), CardNumber.ToString().PadLeft(11, '0'));
            return result;
        }
    }
}
