/*
 * Wraps a DateTime in a serializable reference type that converts implicitly to and from DateTime,
 * DateTime? and NeoDate and compares against each of them. DateTime.MinValue stands for no value:
 * Null, Min, null input and DBNull all produce it, and HasValue also treats MaxValue as empty. All
 * reads and writes go through the virtual InternalDateTime property. Through IConvertible, only
 * DateTime, string and ToType give results.
 */
using System;
using Neo;
using Neo.Core;
using Neo.Framework;
using NeoDate = Neo.Core.NeoDate;

namespace cyviRix.Framework.Types
{
    [Serializable]
    public class PrmDateTime : IComparable, IConvertible, ISqlDate
    {
        protected DateTime _date;
        protected static PrmDateTime _invalidDateTime;

        /// <summary>
        /// Out-of-range parts, such as month 13, make the DateTime constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public PrmDateTime(int year, int month, int day)
        {
            InternalDateTime = new DateTime(year, month, day);
        }

        public PrmDateTime(int year, int month, int day, int hour, int minute, int second)
        {
            InternalDateTime = new DateTime(year, month, day, hour, minute, second);
        }

        public PrmDateTime(DateTime date)
        {
            InternalDateTime = date;
        }

        public PrmDateTime(NeoDate nd)
        {
            InternalDateTime = nd.DateTime;
        }

        //Initializes DateTime based on the system representation of the date and time.
        public PrmDateTime(object o)
        {
            // A string goes through DateTime.Parse with the current culture, so text it cannot
            // read throws FormatException.
            if (o is DateTime)
                InternalDateTime = (DateTime) o;
            else if (o is string)
                InternalDateTime = DateTime.Parse((string) o);
            else if (o is PrmDateTime)
                InternalDateTime = ((PrmDateTime) o).InternalDateTime;
            else if (o is NeoDate)
                InternalDateTime = ((NeoDate) o).DateTime;
            else if (o == null || o == DBNull.Value)
            {
                // Storing MinValue makes the result equal to Null, so HasValue reports false.
                InternalDateTime = DateTime.MinValue;
            }
            else
                throw new ApplicationException("Can't convert to PrmDate from " + o.GetType());
        }

        //Implicit Operators
        public static implicit operator PrmDateTime(DateTime dt)
        {
            return new PrmDateTime(dt);
        }


        public static implicit operator DateTime(PrmDateTime pdt)
        {
            // Rebuilding from ticks alone drops the stored Kind, which becomes Unspecified; a null
            // pdt throws NullReferenceException.
            return new DateTime(pdt.InternalDateTime.Ticks);
        }


        public static implicit operator DateTime?(PrmDateTime pdt)
        {
            // Both MinValue and MaxValue become null, so converting PrmDateTime.Max gives a
            // DateTime? with no value.
            if (pdt == null || !pdt.HasValue)
                return default(DateTime?);
            return new DateTime(pdt.InternalDateTime.Ticks);
        }

        public static implicit operator NeoDate(PrmDateTime pdt)
        {
            // Passes Date, so the time of day is dropped before building the NeoDate.
            if (pdt != null && pdt.HasValue)
                return new NeoDate(pdt.Date);
            return NeoDate.Null;
        }

        public static implicit operator PrmDateTime(NeoDate d)
        {
            // Only year, month and day are copied, so any time the NeoDate carries is lost; no
            // value gives a new Null instance.
            if (d != null && d.HasValue)
                return new PrmDateTime(d.Year, d.Month, d.Day);
            return Null;
        }


        //Props
        public int Day
        {
            get { return InternalDateTime.Day; }
        }

        public int Month
        {
            get { return InternalDateTime.Month; }
        }

        public int Year
        {
            get { return InternalDateTime.Year; }
        }

        public int Hour
        {
            get { return InternalDateTime.Hour; }
        }

        public int Minute
        {
            get { return InternalDateTime.Minute; }
        }

        public int Second
        {
            get { return InternalDateTime.Second; }
        }

        /// <summary>
        /// The comparison operators read this property, while CompareTo reads InternalDateTime, so
        /// an override here affects &lt; and == but not CompareTo.
        /// </summary>
        public virtual DateTime DateTime => InternalDateTime;

        public DateTime Date
        {
            get { return InternalDateTime.Date; }
        }


        public static PrmDateTime Min
        {
            get { return new PrmDateTime(DateTime.MinValue); }
        }

        /// <summary>
        /// Each call builds a new instance equal to Min; compare with == or Equals, which compare
        /// dates rather than references.
        /// </summary>
        public static PrmDateTime Null
        {
            get { return new PrmDateTime(DateTime.MinValue); }
        }

        public static PrmDateTime Max
        {
            get { return new PrmDateTime(DateTime.MaxValue); }
        }

        public static PrmDateTime Now
        {
            get { return new PrmDateTime(DateTime.Now); }
        }


        //properties
        public bool HasValue
        {
            // Example: Null, Min and Max all report false, while 2 January of year 1 reports true.
            get { return InternalDateTime != DateTime.MinValue && InternalDateTime != DateTime.MaxValue; }
        }

        // Methods

        public override string ToString()
        {
            return InternalDateTime.ToString();
        }

        public string ToShortDateString()
        {
            return InternalDateTime.ToShortDateString();
        }

        public string ToShortTimeString()
        {
            return InternalDateTime.ToShortTimeString();
        }

        public string ToLongDateString()
        {
            return InternalDateTime.ToLongDateString();
        }

        public string ToString(string format)
        {
            return InternalDateTime.ToString(format);
        }

        public static PrmDateTime Parse(string dateString)
        {
            return new PrmDateTime(DateTime.Parse(dateString));
        }


        public override bool Equals(object obj)
        {
            if (obj is PrmDateTime)
                return this == (PrmDateTime) obj;
            if (obj is NeoDate)
                return InternalDateTime.Date == ((NeoDate) obj).DateTime;
            return obj is DateTime && this == new PrmDateTime((DateTime) obj);
        }

        public override int GetHashCode()
        {
            // Hashes the full date and time.
            return InternalDateTime.GetHashCode();
        }

        public static PrmDateTime InvalidPrmDateTime
        {
            get
            {
                // Built on first access and cached in the static field, so later calls return the
                // same instance; tick 0 equals DateTime.MinValue, so its HasValue is false.
                if (_invalidDateTime == null)
                    _invalidDateTime = new PrmDateTime(new DateTime(0));
                return _invalidDateTime;
            }
        }


        public int CompareTo(object ob)
        {
            // Only PrmDateTime and DateTime are accepted; null, NeoDate or any other argument
            // throws ApplicationException.
            if (ob is PrmDateTime)
            {
                var pd = ob as PrmDateTime;
                return InternalDateTime.CompareTo(pd.InternalDateTime);
            }

            if (ob is DateTime)
                return InternalDateTime.CompareTo((DateTime) ob);
            throw new ApplicationException("Object is not PrmDate in CompareTo");
        }


        public PrmDateTime AddDays(double daysToAdd)
        {
            // Each Add method returns a new instance and leaves this one unchanged; moving past
            // MinValue or MaxValue throws ArgumentOutOfRangeException.
            return new PrmDateTime(InternalDateTime.AddDays(daysToAdd));
        }

        public PrmDateTime AddMonths(int monthsToAdd)
        {
            return new PrmDateTime(InternalDateTime.AddMonths(monthsToAdd));
        }

        public PrmDateTime AddYears(int yearsToAdd)
        {
            return new PrmDateTime(InternalDateTime.AddYears(yearsToAdd));
        }

        public TimeSpan Subtract(DateTime inDate)
        {
            // Example: 10 January minus 7 January gives a TimeSpan of three days.
            return InternalDateTime.Subtract(inDate);
        }

        public static bool operator <(PrmDateTime A, PrmDateTime B)
        {
            // The ordering operators dereference both sides, so a null operand throws
            // NullReferenceException.
            return A.DateTime < B.DateTime;
        }

        public static bool operator >(PrmDateTime A, PrmDateTime B)
        {
            return A.DateTime > B.DateTime;
        }

        public static bool operator <(PrmDateTime A, DateTime B)
        {
            return A.DateTime < B;
        }

        public static bool operator >(PrmDateTime A, DateTime B)
        {
            return A.DateTime > B;
        }

        public static bool operator <(DateTime A, PrmDateTime B)
        {
            return A < B.DateTime;
        }

        public static bool operator >(DateTime A, PrmDateTime B)
        {
            return A > B.DateTime;
        }

        public static bool operator ==(PrmDateTime A, PrmDateTime B)
        {
            // Casting to object tests nulls by reference, because == on PrmDateTime here would
            // call this operator again. Two nulls are equal, one null is not, and otherwise the
            // full date and time are compared.
            if (((object) A == null) && ((object) B == null))
                return true;
            if (((object) A == null) || ((object) B == null))
                return false;
            return A.DateTime == B.DateTime;
        }

        public static bool operator !=(PrmDateTime A, PrmDateTime B)
        {
            if (((object) A == null) && ((object) B == null))
                return false;
            if (((object) A == null) || ((object) B == null))
                return true;
            return A.DateTime != B.DateTime;
        }

        public static bool operator ==(DateTime A, PrmDateTime B)
        {
            // Wrapping the DateTime first reuses the null handling above, so a DateTime compared
            // with a null PrmDateTime is unequal.
            return new PrmDateTime(A) == B;
        }

        public static bool operator !=(DateTime A, PrmDateTime B)
        {
            return new PrmDateTime(A) != B;
        }

        public static bool operator ==(NeoDate A, PrmDateTime B)
        {
            // This uses the NeoDate constructor, which copies the NeoDate's whole DateTime, not
            // the implicit conversion, which keeps only year, month and day.
            return new PrmDateTime(A) == B;
        }

        public static bool operator !=(NeoDate A, PrmDateTime B)
        {
            return new PrmDateTime(A) != B;
        }


        public static int Compare(PrmDateTime A, PrmDateTime B)
        {
            // Forwards to CompareTo, so a null A throws NullReferenceException and a null B throws
            // ApplicationException.
            return A.CompareTo(B);
        }


        //Interface Impl


        public TypeCode GetTypeCode()
        {
            // Reports Object rather than DateTime, so code that switches on the type code does not
            // see this as a DateTime.
            return TypeCode.Object;
        }


        bool IConvertible.ToBoolean(IFormatProvider provider)
        {
            // Every numeric, boolean and char conversion in this interface throws
            // InvalidCastException.
            throw new InvalidCastException();
        }


        byte IConvertible.ToByte(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        char IConvertible.ToChar(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        DateTime IConvertible.ToDateTime(IFormatProvider provider)
        {
            return InternalDateTime;
        }


        decimal IConvertible.ToDecimal(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        double IConvertible.ToDouble(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        short IConvertible.ToInt16(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        int IConvertible.ToInt32(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        long IConvertible.ToInt64(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        sbyte IConvertible.ToSByte(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        float IConvertible.ToSingle(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        string IConvertible.ToString(IFormatProvider provider)
        {
            // Returns the short date, unlike the public ToString, which returns the full value;
            // the provider is ignored and the current culture applies.
            return ToShortDateString();
        }


        object IConvertible.ToType(Type conversionType, IFormatProvider provider)
        {
            if (conversionType == typeof(PrmDateTime))
                return this;
            if (conversionType == typeof(DateTime))
                return InternalDateTime;
            // A string target gets the full ToString form, not the short date that
            // IConvertible.ToString returns.
            if (conversionType == typeof(string))
                return ToString();
            // Any other target goes through Convert.ChangeType on the DateTime; for example,
            // typeof(long) throws InvalidCastException.
            return Convert.ChangeType(InternalDateTime, conversionType);
        }


        ushort IConvertible.ToUInt16(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        uint IConvertible.ToUInt32(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }


        ulong IConvertible.ToUInt64(IFormatProvider provider)
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// This is the only path to _date inside the class, so a subclass override redirects
        /// storage for every constructor, accessor and operator.
        /// </summary>
        protected virtual DateTime InternalDateTime
        {
            get { return _date; }
            set { _date = value; }
        }
    }
}
