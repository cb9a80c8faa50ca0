using System;
using EntityTypes;
using EntityMathematics;

namespace Entities.Helper
{
    public static class TimeHelper
    {
        private const float EPS = 1e-6f;

        // UNIX_EPOCH coverted to ticks 621,355,968,000,000,000 
        private const long UNIX_EPOCH_IN_SECONDS = 62135596800;
        private const long UNIX_EPOCH_IN_MILLISECONDS = 62135596800000;

        /// <summary>
        /// Time now in .NET ticks.
        /// </summary>
        public static long Now()
        {
            return DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Time now in Unix Time Milliseconds.
        /// </summary>
        public static long NowInUnixMilliseconds()
        {
            // Convert to Unix Time Milliseconds https://planetcalc.com/7489/
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - UNIX_EPOCH_IN_MILLISECONDS;
        }

        /// <summary>
        /// Time now in Unix Time Seconds.
        /// </summary>
        public static long NowInUnixSeconds()
        {
            // Convert to Unix Time Seconds https://planetcalc.com/7489/
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond - UNIX_EPOCH_IN_SECONDS;
        }

        /// <summary>
        /// Converts a Unix timestamp from seconds to Unix Timestamp in milliseconds.
        /// </summary>
        public static long ConvertFromUnixSecondsToUnixMilliseconds(long timeInUnixSeconds)
        {
            // Unix time seconds is 10 digits and MS is 13
            if (timeInUnixSeconds > 1000000000 && timeInUnixSeconds < 9999999999)
            {
                return timeInUnixSeconds * 1000L;
            }            
            else if (timeInUnixSeconds > 1000000000000 && timeInUnixSeconds < 9999999999999)
            {
                // The value already looks like milliseconds, so it is returned unchanged.
                return timeInUnixSeconds;
            }

            // Anything outside both windows throws, including zero and negative values.
            throw new InvalidOperationException(
                $"Failed to convert seconds to milliseconds, number of digits:{timeInUnixSeconds.ToString().Length}");
        }

        /// <summary>
        /// Converts and validates a unix timestamp from seconds to milliseconds.
        /// </summary>
        public static bool TryConvertFromUnixSecondsToUnixMilliseconds(long timeInUnixSeconds, out long timeInUnixMilliseconds)
        {
            // The out value is 0 whenever the method returns false.
            timeInUnixMilliseconds = 0;

            // Unix time seconds is 10 digits and MS is 13
            if (timeInUnixSeconds > 1000000000 && timeInUnixSeconds < 9999999999)
            {
                timeInUnixMilliseconds = timeInUnixSeconds * 1000L;
                return true;
            }            
            else if (timeInUnixSeconds > 1000000000000 && timeInUnixSeconds < 9999999999999)
            {
                timeInUnixMilliseconds = timeInUnixSeconds;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get time difference between two timestamps in milliseconds.
        /// </summary>
        public static int GetTimeDiffInMilliseconds(long timestampInTicks1, long timestampInTicks2)
        {
            return (int)((timestampInTicks2 - timestampInTicks1) / TimeSpan.TicksPerMillisecond);
        }

        /// <summary>
        /// Get time difference between provided ticks and now in milliseconds.
        /// </summary>
        public static int GetTimeDiffInMilliseconds(long timestampInTicks)
        {
            return GetTimeDiffInMilliseconds(timestampInTicks, Now());
        }

        /// <summary>
        /// Get time difference in seconds.
        /// </summary>
        public static int GetTimeDiffSec(long timestamp1, long timestamp2)
        {
            return (int)(timestamp2 - timestamp1);
        }

        /// <summary>
        /// Get time difference in seconds between provided time and now.
        /// </summary>
        public static int GetTimeDiffSec(long timestamp)
        {
            return GetTimeDiffSec(timestamp, NowInUnixSeconds());
        }

        /// <summary>
        /// Clamp time between the min and max time inclusive.
        /// </summary>
        public static Time Clamp(Time time, Time minTime, Time maxTime)
        {
            if (time < minTime)
            {
                return minTime;
            }
            else if (time > maxTime)
            {
                return maxTime;
            }
            
            return time;
        }

        /// <summary>
        /// Assumes minTime &lt;= maxTime. Otherwise a value below minTime returns minTime even if
        /// that is above maxTime.
        /// </summary>
        public static TimeLong Clamp(TimeLong time, TimeLong minTime, TimeLong maxTime)
        {
            if (time < minTime)
            {
                return minTime;
            }
            else if (time > maxTime)
            {
                return maxTime;
            }
            return time;
        }

        /// <summary>
        /// Return the smallest time between two times.
        /// </summary>
        public static Time Min(Time time1, Time time2)
        {
            return new Time(Mathf.Min(time1.GetSeconds(), time2.GetSeconds()));
        }

        /// <summary>
        /// Return the greatest time between two times.
        /// </summary>
        public static Time Max(Time time1, Time time2)
        {
            return new Time(Mathf.Max(time1.GetSeconds(), time2.GetSeconds()));
        }

        /// <summary>
        /// Return the smallest time between a time and a float
        /// </summary>
        public static Time Min(Time time1, float time2)
        {
            return new Time(Mathf.Min(time1.GetSeconds(), time2));
        }

        /// <summary>
        /// Return the greatest time between a time and a float
        /// </summary>
        public static Time Max(Time time1, float time2)
        {
            return new Time(Mathf.Max(time1.GetSeconds(), time2));
        }

        /// <summary>
        /// Return TRUE if both times are equal.
        /// This method uses EPS to combat floating point errors
        /// </summary>
        public static bool AreEqual(Time time1, Time time2)
        {
            return Mathf.Abs(time1.GetSeconds() - time2.GetSeconds()) <= EPS;
        }

        /// <summary>
        /// Return TRUE if both times are not equal.
        /// This method uses EPS to combat floating point errors
        /// </summary>
        public static bool NotEqual(Time time1, Time time2)
        {
            return Mathf.Abs(time1.GetSeconds() - time2.GetSeconds()) > EPS;
        }

        /// <summary>
        /// Return a time ago string.
        /// For example: (123 seconds == '3 minutes', 4000 seconds = "one hour ago")
        /// </summary>
        public static string GetTimeAgo(long time_value)
        {
            // Millisecond to Unix Time
            long unixTimeMilliseconds = NowInUnixMilliseconds();

            // Get difference in Milliseconds
            long diff = unixTimeMilliseconds - time_value;

            return ConvertMillisecondsToTimePassed(diff);
        }

        /// <summary>
        /// Return a time passed string for the provided seconds.
        /// For example: '3 minutes', '2 hours', '5 days'
        /// </summary>
        public static string ConvertSecondsToTimePassed(int totalSeconds)
        {
            const int SECONDS_PER_MINUTE = 60;
            const int SECONDS_PER_HOUR = 60 * SECONDS_PER_MINUTE;
            const int SECONDS_PER_DAY = 24 * SECONDS_PER_HOUR;
            const int SECONDS_PER_MONTH = 2629746;
            const int SECONDS_PER_YEAR = 12 * SECONDS_PER_MONTH;

            int diff = totalSeconds;

            // Example: 90 seconds prints "a minute ago", and 7200 seconds prints "2 hours ago".
            if (diff >= SECONDS_PER_YEAR)
            {
                return diff < SECONDS_PER_YEAR * 2 ? "a year ago" : $"{(diff / SECONDS_PER_YEAR)} years ago";
            }
            else if (diff >= SECONDS_PER_MONTH)
            {
                return diff < SECONDS_PER_MONTH * 2 ? "a month ago" : $"{(diff / SECONDS_PER_MONTH)} months ago";
            }
            else if (diff >= SECONDS_PER_DAY)
            {
                return diff < SECONDS_PER_DAY * 2 ? "a day ago" : $"{(diff / SECONDS_PER_DAY)} days ago";
            }
            else if (diff >= SECONDS_PER_HOUR)
            {
                return diff < SECONDS_PER_HOUR * 2 ? "an hour ago" : $"{(diff / SECONDS_PER_HOUR)} hours ago";
            }
            else if (diff >= SECONDS_PER_MINUTE)
            {
                return diff < SECONDS_PER_MINUTE * 2 ? "a minute ago" : $"{(diff / SECONDS_PER_MINUTE)} minutes ago";
            }

            return "just now";
        }

        /// <summary>
        /// Return a time passed string for the provided milliseconds.
        /// For example: '3 minutes', '2 hours', '5 days'
        /// </summary>
        public static string ConvertMillisecondsToTimePassed(this long totalMilliseconds)
        {
            const long MILLISECONDS_PER_MINUTE = 60000;
            const long MILLISECONDS_PER_HOUR = 60 * MILLISECONDS_PER_MINUTE;
            const long MILLISECONDS_PER_DAY = 24 * MILLISECONDS_PER_HOUR;
            const long MILLISECONDS_PER_MONTH = 2629746000;
            // 12 * 2629746000 still fits in a long, so the threshold doubling below can't
            // overflow.
            const long MILLISECONDS_PER_YEAR = 12 * MILLISECONDS_PER_MONTH;

            long diff = totalMilliseconds;

            if (diff >= MILLISECONDS_PER_YEAR)
            {
                return diff < MILLISECONDS_PER_YEAR * 2 ? "a year ago" : $"{(diff / MILLISECONDS_PER_YEAR)} years ago";
            }
            else if (diff >= MILLISECONDS_PER_MONTH)
            {
                return diff < MILLISECONDS_PER_MONTH * 2 ? "a month ago" : $"{(diff / MILLISECONDS_PER_MONTH)} months ago";
            }
            else if (diff >= MILLISECONDS_PER_DAY)
            {
                return diff < MILLISECONDS_PER_DAY * 2 ? "a day ago" : $"{(diff / MILLISECONDS_PER_DAY)} days ago";
            }
            else if (diff >= MILLISECONDS_PER_HOUR)
            {
                return diff < MILLISECONDS_PER_HOUR * 2 ? "an hour ago" : $"{(diff / MILLISECONDS_PER_HOUR)} hours ago";
            }
            else if (diff >= MILLISECONDS_PER_MINUTE)
            {
                return diff < MILLISECONDS_PER_MINUTE * 2 ? "a minute ago" : $"{(diff / MILLISECONDS_PER_MINUTE)} minutes ago";
            }

            return "just now";
        }

        /// <summary>
        /// Return a readable string from the provided time span.
        /// </summary>
        public static string ToReadableFormat(this TimeSpan span)
        {
            // Only the largest whole unit is kept. Example: 90 minutes prints "1 hours" before the
            // fix-up below, then "1 hour".
            string formatted = span.TotalMinutes < 1 ? $"{span.Seconds.ToString()} seconds" :
                span.TotalHours < 1 ? $"{span.Minutes.ToString()} minutes" :
                span.TotalDays < 1 ? $"{span.Hours.ToString()} hours" :
                $"{span.Days.ToString()} days";

            // The EndsWith test would also match "21 seconds", and Replace would then give "21
            // second".
            if (formatted.StartsWith("1 seconds") || formatted.EndsWith("1 seconds"))
            {
                formatted = formatted.Replace("1 seconds", "1 second");
            }

            if (formatted.StartsWith("1 minutes") || formatted.EndsWith("1 minutes"))
            {
                formatted = formatted.Replace("1 minutes", "1 minute");
            }
            
            if (formatted.StartsWith("1 hours") || formatted.EndsWith("1 hours"))
            {
                formatted = formatted.Replace("1 hours", "1 hour");
            }
            
            // Only StartsWith is tested for days, so "21 days" keeps its plural.
            if (formatted.StartsWith("1 days"))
            {
                formatted = formatted.Replace("1 days", "1 day");
            }

            return formatted;
        }

        /// <summary>
        /// Convert date time to unix time seconds
        /// </summary>
        public static long ToUnixTimeSeconds(this DateTime date)
        {
            // Fractional seconds are truncated toward zero. A non-UTC date is subtracted without
            // any time-zone conversion.
            return (long)(date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static DateTime UnixTimeInSecondsToDateTime(long secondsUnixTime)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsUnixTime);
        }

        public static DateTime UnixTimeInMillisecondsToDateTime(long millisecondsUnixTime)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(millisecondsUnixTime);
        }
    }
}
