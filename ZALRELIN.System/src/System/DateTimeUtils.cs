/*
 * Converts between DateTime values and text or numeric timestamps. Numbers are counted from fixed
 * UTC origins in 1904, 1970 and 2001, in seconds, or in milliseconds for the M variants. The
 * 1904/1970/2001 readers return local time, while DateTimeFromEpoch returns UTC. All
 * DateTime-to-number conversions go through UTC first. String parsing tries a Unix-seconds
 * integer, then the exact formats, then general invariant-culture parsing, in that order. The
 * origin-based converters map 0 and Int64.MinValue to DateTime.MinValue, and DateTime.MinValue
 * back to 0. They log conversion exceptions through Loger and fall back to a default.
 */
using System.Globalization;
using ZALRELIN.Common;

namespace System
{
    public static class DateTimeUtils
    {
        #region Init

        //2016-09-21T05:31:56Z
        private const string StandardFormatString = "yyyy-MM-ddTHH:mm:ssZ";
        /// <summary>
        /// The exact formats, tried in order: the UTC 'Z' form that ToWasString writes, then a form
        /// ending in a signed hour offset such as "+08".
        /// </summary>
        private static readonly string[] dtformats = new[]
                                                         {StandardFormatString, "yyyy-MM-ddTHH:mm:sszz"};

        /// <summary>
        /// Durations in seconds, the unit of Unix epoch values; for example, OneDayEpoch is 24 ×
        /// 3600.
        /// </summary>
        public const long OneMinuteEpoch = 60L;
        public const long OneHourEpoch = 3600L;
        public const long OneDayEpoch = 86400L;

        /// <summary>
        /// Ticks from 0001-01-01 to 1970-01-01 UTC, the Unix origin in DateTime ticks.
        /// DateTimeFromEpoch adds it and ToEpoch subtracts it.
        /// </summary>
        private const long unixEpochTicks = 621355968000000000L;

        /// <summary>
        /// The Unix seconds that DateTimeFromEpoch can turn into a DateTime; an integer outside
        /// them, such as a 13-digit millisecond count, is not read as Unix seconds.
        /// </summary>
        private const long minEpoch = -unixEpochTicks / TimeSpan.TicksPerSecond;
        /// <summary>
        /// This is readonly rather than const because DateTime.MaxValue is not a compile-time
        /// constant.
        /// </summary>
        private static readonly long maxEpoch = (DateTime.MaxValue.Ticks - unixEpochTicks) / TimeSpan.TicksPerSecond;

        #endregion

        #region Parse datetime from string

        /// <summary>
        /// Any string made only of an integer within DateTime's range is read as Unix seconds
        /// before any date pattern is tried, so "20160921" becomes a 1970-based instant, not 21 Sep
        /// 2016. Null, empty or unparsable text returns defaultValue unchanged, not converted to
        /// local time.
        /// </summary>
        public static DateTime DateTimeFromString(string str, DateTime defaultValue)
        {
            DateTime resultDateTime;

            if (!String.IsNullOrEmpty(str))
            {
                long epochValue;
                if (
                    Int64.TryParse(str, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out epochValue) &&
                    epochValue >= minEpoch && epochValue <= maxEpoch)
                {
                    resultDateTime = DateTimeFromEpoch(epochValue);
                    // DateTimeFromEpoch yields a UTC value, so it is converted here to match the
                    // local results of the other branches.
                    return resultDateTime.ToLocalTime();
                }
                // AssumeUniversal makes text without a zone count as UTC before the conversion to
                // local time.
                if (DateTime.TryParseExact(str, dtformats, CultureInfo.InvariantCulture,
                                           DateTimeStyles.AssumeUniversal, out resultDateTime))
                {
                    return resultDateTime.ToLocalTime();
                }
                else if (
                    DateTime.TryParse(str, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeUniversal, out resultDateTime))
                {
                    return resultDateTime.ToLocalTime();
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Uses the same order as DateTimeFromString but with the caller's styles. Null or empty
        /// text returns false and leaves outValue as DateTime.MinValue without any conversion.
        /// </summary>
        public static bool TryDateTimeFromString(string str, DateTimeStyles styles, out DateTime outValue)
        {
            bool success = false;
            outValue = DateTime.MinValue;
            if (!String.IsNullOrEmpty(str))
            {
                long epochValue;
                if (
                    Int64.TryParse(str, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out epochValue) &&
                    epochValue >= minEpoch && epochValue <= maxEpoch)
                {
                    outValue = DateTimeFromEpoch(epochValue);
                    success = true;
                }
                else if (DateTime.TryParseExact(str, dtformats, CultureInfo.InvariantCulture,
                                           styles, out outValue))
                {
                    success = true;
                }
                else if (
                    DateTime.TryParse(str, CultureInfo.InvariantCulture,
                                      styles, out outValue))
                {
                    success = true;
                }
                // This runs on every path for non-empty text, including failure, where the
                // TryParse calls have left outValue at DateTime.MinValue.
                outValue = outValue.ToLocalTime(); 
            }
            return success;
        }

        /// <summary>
        /// Writes the moment in UTC with a literal Z, for example "2016-09-21T05:31:56Z", which the
        /// first entry of dtformats reads back.
        /// </summary>
        public static string ToWasString(this DateTime This)
        {
            return This.ToUniversalTime().ToString(StandardFormatString, CultureInfo.InvariantCulture);
        }

        #endregion

        #region EPOCH

        /// <summary>
        /// Example: 1474435916 gives 2016-09-21T05:31:56 UTC. The parsers here only pass values
        /// within minEpoch..maxEpoch, so the tick count stays inside DateTime's range.
        /// </summary>
        public static DateTime DateTimeFromEpoch(long epoch)
        {
            return new DateTime(epoch*TimeSpan.TicksPerSecond + unixEpochTicks, DateTimeKind.Utc);
        }

        public static long ToEpoch(this DateTime This)
        {
            // Integer division drops the sub-second part, truncating toward 1970. A DateTime of
            // Unspecified kind is treated as local by ToUniversalTime.
            return (This.ToUniversalTime().Ticks - unixEpochTicks)/TimeSpan.TicksPerSecond;
        }

        #endregion

        #region Epoch1970

        /// <summary>
        /// These origins are UTC, and Subtract ignores Kind, so the ToEpoch methods convert their
        /// argument to UTC before subtracting.
        /// </summary>
        private static readonly DateTime date1904 = new DateTime(1904, 1, 1, 0, 0, 0, 0, CultureInfo.InvariantCulture.Calendar, DateTimeKind.Utc);

        private static readonly DateTime date1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0, CultureInfo.InvariantCulture.Calendar, DateTimeKind.Utc);
        private static readonly DateTime date2001 = new DateTime(2001, 1, 1, 0, 0, 0, 0, CultureInfo.InvariantCulture.Calendar, DateTimeKind.Utc);

        /// <summary>
        /// Counts above one billion are read from 1970, for example 1474435916 gives 2016. Smaller
        /// counts are read from 2001, so 500000000 lands about 15.8 years after 2001.
        /// </summary>
        public  static DateTime SmartToDateTime(double seconds)
        {
            if (seconds > 1000000000)
                return DateTimeFrom1970(seconds);

            return DateTimeFrom2001(seconds);

        }


        public static DateTime DateTimeFrom1904(double seconds)
        {
            // 0 and Int64.MinValue mean no time and return DateTime.MinValue unconverted. This
            // mirrors ToEpoch1904, which turns DateTime.MinValue into 0.
            if (seconds == 0 || seconds == Int64.MinValue)
            {
                return DateTime.MinValue;
            }
            DateTime result;
            try
            {

                // AddSeconds throws when the result leaves DateTime's range; the catch logs the
                // error and returns DateTime.MinValue.
                result = date1904.AddSeconds(seconds).ToLocalTime();
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime From 1904  Convert Exception :{0} input:{1}", ex.ToString(),  seconds),LogLevel.Error);
                result = DateTime.MinValue;
            }
            return result;
        }


        public static DateTime DateTimeFrom1970(double seconds)
        {
            if (seconds == 0 || seconds == Int64.MinValue)
            {
                return DateTime.MinValue;
            }
            DateTime result;
            try
            {

                result = date1970.AddSeconds(seconds).ToLocalTime();
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime From 1970 Convert Exception :{0} input:{1}", ex.ToString(), seconds), LogLevel.Error);
                result = DateTime.MinValue;
            }
            return result;
        }

        /// <summary>
        /// Same as DateTimeFrom1970 but in milliseconds. For example, 1474435916000 gives the same
        /// instant as 1474435916 seconds.
        /// </summary>
        public static DateTime DateTimeFrom1970M(double milliseconds)
        {
            if (milliseconds == 0 || milliseconds == Int64.MinValue)
            {
                return DateTime.MinValue;
            }
            DateTime result;
            try
            {

                result = date1970.AddMilliseconds(milliseconds).ToLocalTime();
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime From 1970 M Convert Exception :{0} input:{1}", ex.ToString(), milliseconds), LogLevel.Error);
                result = DateTime.MinValue;
            }
            return result;
        }

        public static DateTime DateTimeFrom2001(double seconds)
        {
            if (seconds == 0 || seconds == Int64.MinValue)
            {
                return DateTime.MinValue;
            }
            DateTime result;
            try
            {
                // Counts above one billion are reduced by one billion, so 1000000500 is read as
                // 500 seconds after 2001.
                if (seconds > 1000000000)
                    seconds = seconds - 1000000000;

                // secondsTo2001 is the span from year 1 to 2001, about 63.1 billion seconds. A
                // negative count larger than that cannot be seconds before 2001, so it is applied
                // as milliseconds instead.
                double secondsTo2001 = new TimeSpan(date2001.Ticks).TotalSeconds;
                if (secondsTo2001 > Math.Abs(seconds) || seconds >= 0)
                    result = date2001.AddSeconds(seconds).ToLocalTime();
                else
                    result = date2001.AddMilliseconds(seconds).ToLocalTime();
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime From 2011 Convert Exception :{0} input:{1}", ex.Message, seconds), LogLevel.Error);
                // The catch retries the count as milliseconds from 2001. An exception from this
                // retry is not caught and reaches the caller.
                result = date2001.AddMilliseconds(seconds).ToLocalTime();
            }
            return result;
        }

        /// <summary>
        /// Unlike DateTimeFrom2001, this applies no one-billion reduction and no millisecond
        /// switch; it always adds plain seconds, and uses milliseconds only in the catch.
        /// </summary>
        public static DateTime DateTimeFrom2001S(double seconds)
        {
            if (seconds == 0 || seconds == Int64.MinValue)
            {
                return DateTime.MinValue;
            }

            DateTime result;
            try
            {
                result = date2001.AddSeconds(seconds).ToLocalTime();
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime From 2011 Convert Exception :{0} input:{1}", ex.Message, seconds), LogLevel.Error);
                result =  date2001.AddMilliseconds(seconds).ToLocalTime();
            }
            return result;
        }


        public static double ToEpoch1904(this DateTime This)
        {
            // default(DateTime) equals DateTime.MinValue, and DateTime equality compares ticks
            // only, so a MinValue of any Kind returns 0.
            if (This == default(DateTime))
            {
                return 0;
            }
            double result;
            try
            {
                // The result keeps fractional seconds as a double, so it can round-trip through
                // DateTimeFrom1904.
                result = This.ToUniversalTime().Subtract(date1904).TotalSeconds;
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime To 1904  Convert Exception :{0} input:{1}", ex.ToString(), This), LogLevel.Error);
                result = 0;
            }
            return result;
        }
        public static double ToEpoch1970(this DateTime time)
        {
            if (time == default(DateTime))
            {
                return 0;
            }
            double result;
            try
            {
                result = time.ToUniversalTime().Subtract(date1970).TotalSeconds;
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime To 1970 Convert Exception :{0} input:{1}", ex.ToString(), time), LogLevel.Error);
                result = 0;
            }
            return result;
        }

        public static double ToEpoch1970M(this DateTime time)
        {
            if (time == default(DateTime))
            {
                return 0;
            }
            double result;
            try
            {
                // The count is in milliseconds, pairing with DateTimeFrom1970M.
                result = time.ToUniversalTime().Subtract(date1970).TotalMilliseconds;
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime To 1970 M Convert Exception :{0} input:{1}", ex.ToString(), time), LogLevel.Error);
                result = 0;
            }
            return result;
        }

        public static double ToEpoch2001(this DateTime This)
        {
            try
            {
                // The MinValue check sits inside the try here, but it gives the same 0 as the
                // other ToEpoch methods.
                if (This == default(DateTime))
                {
                    return 0;
                }
                return This.ToUniversalTime().Subtract(date2001).TotalSeconds;
            }
            catch (Exception ex)
            {
                Loger.WriteLine(String.Format("DateTime To 2001 Convert Exception :{0} input:{1}", ex.Message, This), LogLevel.Error);
                return 0;
            }

        }
        #endregion
    }

}
