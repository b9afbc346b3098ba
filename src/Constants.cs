/*
 * Holds a timestamp taken once, when the class is first used, and fixed names for the database
 * folder, service, tools and retry count.
 */
using System;

namespace CustomActionEldalin
{
    static class Constants
    {
        /// <summary>
        /// Pads a number below 10 with a leading zero, so 7 gives "07" while 12 stays "12".
        /// </summary>
        private static string Add0 (int input)
        {
            if(input >= 10)
            {
                return input.ToString();
            }
            else
            {
                return $"0{input}";
            }
        }

        internal static string month = Add0(DateTime.Now.Month);
        internal static string day = Add0(DateTime.Now.Day);
        internal static string hour = Add0(DateTime.Now.Hour);
        internal static string minute = Add0(DateTime.Now.Minute);
        internal static string second = Add0(DateTime.Now.Second);
        /// <summary>
        /// Joins the parts as year-month-day-hour-minute-second, each part except the year
        /// zero-padded by Add0.
        /// </summary>
        internal static string date_time_now = $"{DateTime.Now.Year}-{month}-{day}-{hour}-{minute}-{second}";
        internal const int EXTRACT_RETRY_LIMIT = 5;

        internal const string EldalinDB = "EldalinDB";
        internal const string postgres = "postgres";
        internal const string data = "data";
        internal const string pgsql = "pgsql";
        internal const string bin = "bin";
        internal const string pg_ctl_exe = "pg_ctl.exe";

    }
}
