using System;

namespace MessageNotificationRelayService.Lib
{
    /// <summary>
    /// Conversions of database column text; text that does not parse (a NULL column gives "")
    /// gives 0 or DateTime.MinValue instead of throwing.
    /// </summary>
    public static class StringExtensions
    {
        public static int ToInt(this string pText)
        {
            int iValue;
            int.TryParse(pText, out iValue);
            return iValue;
        }

        public static long ToLong(this string pText)
        {
            long lValue;
            long.TryParse(pText, out lValue);
            return lValue;
        }

        /// <summary>
        /// Reads both DateTime.ToString() in the current culture and "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public static DateTime ToDate(this string pText)
        {
            DateTime dtValue;
            DateTime.TryParse(pText, out dtValue);
            return dtValue;
        }
    }
}
