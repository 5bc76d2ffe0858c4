/*
 * Converts between date strings and Int64 counts of seconds from 1970-01-01 with no time zone
 * shift. A count read back by DateTimeStrVN or DateStrVN therefore shows the same wall time that
 * was parsed.
 */
using System;
using System.Globalization;

namespace BOSL
{
    // Dates are Int64 seconds since 1970-01-01 00:00:00, local wall time.
    public static class localsetting
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        public static Int64 DateTimeParse(ref string s)
        {
            // The day comes first: '15/1/2026' gives 15 January at midnight, and any other shape
            // throws FormatException.
            return (Int64)(DateTime.ParseExact(s, new string[] { "d/M/yyyy H:mm:ss", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None) - Epoch).TotalSeconds;
        }

        public static Int64 SQLgetDate()
        {
            return (Int64)(DateTime.Now - Epoch).TotalSeconds;
        }

        public static Int64 DateTimePart(Int64 date, ref string part)
        {
            DateTime d = Epoch.AddSeconds(date);
            // Any part other than D or M gives the year.
            return part == "D" ? d.Day : part == "M" ? d.Month : d.Year;
        }

        public static string DateTimeStrVN(Int64 date)
        {
            return Epoch.AddSeconds(date).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string DateStrVN(Int64 date)
        {
            return Epoch.AddSeconds(date).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }
    }
}
