/*
 * Formats DateTime values as zero-padded digit strings, with the full form "yyyyMMdd_HHmmss"
 * wrapped in a caller-given prefix and postfix.
 */
using System;

namespace DradaTo.AUtils
{
    class APub
    {
        public static string date_strfull_en(DateTime dt, string prefix, string postfix)
        {
            
            string sret = string.Format("{0:d4}{1:d2}{2:d2}_{3:d2}{4:d2}{5:d2}",
                      dt.Year, dt.Month, dt.Day,
                      dt.Hour, dt.Minute, dt.Second);
            sret = prefix + sret + postfix;
            return sret;
        }
        public static string date_string_time(DateTime dt)
        {
            return string.Format("{0:d2}{1:d2}{2:d2}",
                      dt.Hour, dt.Minute, dt.Second);

        }
        public static string date_string_en(DateTime dt, string s_sep)
        {
            // Placeholder {3} is the separator, so with "-" month 3 gives the year, then "-03-",
            // then the two-digit day.
            return string.Format("{0:d4}{3}{1:d2}{3}{2:d2}", dt.Year, dt.Month, dt.Day, s_sep);
                     
        }

   


    }
}
