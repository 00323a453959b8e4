/*
 * Turns stored timestamps into localized display strings for message lists, chat rooms, schedules,
 * safe-box items, kanban cards and duration settings. Every converter adds the span from
 * CommonUtil.GetTimeSpan to the 1970 epoch, treats the result as UTC and converts it to the
 * machine's local zone. The relative formatters then compare it with DateTime.Now field by field,
 * year first, then month, then day. Labels such as TODAY or YESTERDAY come from the WPF
 * application's resource dictionary, and culture-aware formats use the culture named by
 * LanguageUtil.GetLanguage().
 */
using System;
using LorraRex.Util;

namespace LorraRex.DB
{
    class MessageDateTimeConverter
    {
        /// <summary>
        /// Unix epoch base shared by all converters; its Kind is Unspecified, so each caller marks
        /// the sum as UTC before converting.
        /// </summary>
        private static DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        // 아이콘 밑자리 시간
        public static string GetOutputDateTimeString(long trtime)
        {
            // Zero means "no time" here and yields an empty label, not the epoch date.
            if (trtime == 0)
            {
                return "";
            }
            DateTime now = DateTime.Now;

            // A culture is built on every call; an unknown language name would make the
            // CultureInfo constructor throw.
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            TimeSpan timeSpan = CommonUtil.GetTimeSpan(trtime);
            DateTime utcTime = dt.Add(timeSpan);
            // SpecifyKind is needed because ConvertTimeFromUtc rejects a DateTime whose Kind is
            // Local.
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            // The checks go from coarse to fine, so a time from last year always shows its full
            // date even if it was only minutes ago across New Year.
            if (now.Year != localTime.Year)
            {
                return localTime.ToString("yyyy-MM-dd HH:mm", cultureInfo);
            }
            if (now.Month != localTime.Month)
            {
                return localTime.ToString("MM-dd HH:mm", cultureInfo);
            }
            if (now.Day != localTime.Day)
            {
                // Reached only in the same year and month, so a plain day-of-month difference is
                // used; e.g. now on the 15th and the message on the 14th gives 1 and shows
                // YESTERDAY.
                if (now.Day - localTime.Day == 1)
                {
                    return System.Windows.Application.Current.Resources["YESTERDAY"].ToString();
                }
                else if (now.Day - localTime.Day < 7 && now.DayOfWeek > localTime.DayOfWeek)
                {
                    // Reached only for 2 to 6 days back where today's weekday is later than the
                    // message's, i.e. the same Sunday-started week; e.g. Friday the 15th and
                    // Tuesday the 12th shows the short weekday name and time.
                    return localTime.ToString("ddd HH:mm", cultureInfo);
                }
                return localTime.ToString("MM-dd HH:mm", cultureInfo);
            }
            // Same calendar day: the time only, formatted without the language culture.
            return localTime.ToString("HH:mm");
        }

        /// <summary>
        /// Same branch order as GetOutputDateTimeString, but it has no zero guard and shows the
        /// TODAY label instead of a time on the current day.
        /// </summary>
        public static string GetChatRoomOutputDateTimeString(long trtime)
        {
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            DateTime now = DateTime.Now;
            TimeSpan timeSpan = CommonUtil.GetTimeSpan(trtime);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            if (now.Year != localTime.Year)
            {
                return localTime.ToString("yyyy-MM-dd HH:mm", cultureInfo);
            }
            if (now.Month != localTime.Month)
            {
                return localTime.ToString("MM-dd HH:mm", cultureInfo);
            }
            if (now.Day != localTime.Day)
            {
                if (now.Day - localTime.Day == 1)
                {
                    return System.Windows.Application.Current.Resources["YESTERDAY"].ToString();
                }
                else if (now.Day - localTime.Day < 7 && now.DayOfWeek > localTime.DayOfWeek)
                {
                    return localTime.ToString("ddd HH:mm", cultureInfo);
                }
                return localTime.ToString("MM-dd HH:mm", cultureInfo);
            }
            return System.Windows.Application.Current.Resources["TODAY"].ToString();
        }

        /// <summary>
        /// Picks a date part by the same year, month and day comparisons, then always appends the
        /// local HH:mm. Other days of the current month get the same MM-dd form as earlier months.
        /// </summary>
        public static string GetScheduleOutputDateTimeString(long trtime)
        {
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            DateTime now = DateTime.Now;
            TimeSpan timeSpan = CommonUtil.GetTimeSpan(trtime);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            string dateString = "";
            if (now.Year != localTime.Year)
            {
                dateString = localTime.ToString("yyyy-MM-dd", cultureInfo);
            }
            else if (now.Month != localTime.Month)
            {
                dateString = localTime.ToString("MM-dd", cultureInfo);
            }
            else if (now.Day != localTime.Day)
            {
                dateString = localTime.ToString("MM-dd", cultureInfo);
            }
            else
            {
                // On the current day the date part is the TODAY label, so the result is that label
                // followed by the time.
                dateString = System.Windows.Application.Current.Resources["TODAY"].ToString();
            }
            return dateString + localTime.ToString("HH:mm");
        }

        /// <summary>
        /// Like the schedule formatter, but each branch builds the full string itself. Only the
        /// current-day branch prefixes the TODAY label to the time.
        /// </summary>
        public static string GetSafeBoxDateTimeString(long time)
        {
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            DateTime now = DateTime.Now;
            TimeSpan timeSpan = CommonUtil.GetTimeSpan(time);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            string dateString = "";
            if (now.Year != localTime.Year)
            {
                dateString = localTime.ToString("yyyy-MM-dd HH:mm", cultureInfo);
            }
            else if (now.Month != localTime.Month)
            {
                dateString = localTime.ToString("MM-dd HH:mm", cultureInfo);
            }
            else if (now.Day != localTime.Day)
            {
                dateString = localTime.ToString("MM-dd HH:mm", cultureInfo);
            }
            else
            {
                dateString = System.Windows.Application.Current.Resources["TODAY"].ToString() + localTime.ToString("HH:mm");
            }

            return dateString;
        }

        /// <summary>
        /// Absolute date only, with no comparison to now and no guard for zero.
        /// </summary>
        public static string GetKanbanCardExpireString(long trtime)
        {
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            TimeSpan timeSpan = CommonUtil.GetTimeSpan(trtime);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            return localTime.ToString("yyyy-MM-dd", cultureInfo);
        }

        /// <summary>
        /// Zero returns an empty string, so an unset expiry shows nothing rather than the epoch
        /// date.
        /// </summary>
        public static string GetKanbanCardExpireWithTimeString(long trtime)
        {
            if (trtime == 0)
            {
                return "";
            }
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            TimeSpan timeSpan = CommonUtil.GetTimeSpan(trtime);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            return localTime.ToString("yyyy-MM-dd HH:mm", cultureInfo);
        }

        public static string GetDateTimeStringToSec(long time)
        {
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            TimeSpan timeSpan = CommonUtil.GetTimeSpan(time);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            return localTime.ToString("yyyy-MM-dd hh:mm:ss", cultureInfo);
        }

        // 상세보기. 조회 시간
        public static string GetDateTimeString(long time)
        {
            // Absolute local date and time to the second in 24-hour form.
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            TimeSpan timeSpan = CommonUtil.GetTimeSpan(time);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);

            return localTime.ToString("yyyy-MM-dd HH:mm:ss", cultureInfo);
        }
        // 현재 시간과의 차이
        public static string GetDateDiff(long trtime)
        {
            // Values below 100 are treated as unset and give an empty label.
            if (trtime < 100)
            {
                return "";
            }

            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            DateTime now = DateTime.Now;
            TimeSpan timeSpan = CommonUtil.GetTimeSpan(trtime);
            DateTime utcTime = dt.Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);
            // Age is measured against TimeUtil.GetCurrentMilliseconds, and the thresholds below
            // are in milliseconds; localTime is used only for the year check and the final date
            // fallback.
            long elapsed = TimeUtil.GetCurrentMilliseconds() - trtime;

            // The year check runs before any age check, so a message sent at 23:59 on 31 December
            // and viewed a minute later shows the full date, not MOMENT_AGO.
            if (now.Year != localTime.Year) return localTime.ToString("yyyy-MM-dd HH:mm", cultureInfo); // 1년 전과 작년의 차이, 한 달 전과 지난달의 차이가 다름
            if (elapsed <= 59000)
            {
                // 59초 이내
                return System.Windows.Application.Current.Resources["MOMENT_AGO"].ToString();
            }
            if (elapsed < 120000)
            {
                // 59초~120초
                return System.Windows.Application.Current.Resources["A_MINUTE_AGO"].ToString();
            }
            // Integer division gives whole minutes; e.g. 150000 ms is 2 minutes. The bound of
            // 3540000 ms is 59 minutes.
            if (elapsed <= 3540000)
            {
                // 2분 전 ~ 59분 전
                return String.Format(System.Windows.Application.Current.Resources["MINUTES_AGO"].ToString(), elapsed / 60000);
            }
            if (elapsed < 7200000)
            {
                // 59분~120분 전
                return System.Windows.Application.Current.Resources["AN_HOUR_AGO"].ToString();
            }
            // Up to 82800000 ms (23 hours) shows whole hours, e.g. 10800000 ms gives 3.
            if (elapsed <= 82800000)
            {
                // 2시간전 ~23시간전
                return String.Format(System.Windows.Application.Current.Resources["HOURES_AGO"].ToString(), elapsed / (60000 * 60));
            }

            if (elapsed < 48 * 3600000)
            {
                // 23시간~48시간
                return System.Windows.Application.Current.Resources["A_DAY_AGO"].ToString();
            }
            // Up to 518400000 ms (6 days) shows whole days; e.g. 3 days and 5 hours prints 3.
            if (elapsed <= 518400000)
            {
                // 48시간~144시간
                return string.Format(System.Windows.Application.Current.Resources["DAYS_AGO"].ToString(), elapsed / (1000 * 60 * 60 * 24));
            }
            // These double literals are 14 days, 28 days and 7 days in milliseconds, so from 6
            // days up to 14 days shows A_WEEK_AGO.
            if (elapsed < 1.2096000331e+09)
            {
                // 144시간~14일
                return System.Windows.Application.Current.Resources["A_WEEK_AGO"].ToString();
            }
            // Up to 28 days the age is cut to whole weeks; e.g. 20 days gives 2. Anything older
            // falls back to the date alone.
            if (elapsed <= 2.4192000662e+09)
            {
                // ~4주
                return String.Format(System.Windows.Application.Current.Resources["WEEKS_AGO"].ToString(), (int)(elapsed / 6.0480001656e+08));
            }
            else
            {
                return localTime.ToString("yyyy-MM-dd", cultureInfo);
            }
        }
        public static string GetDateDiff(long trtime, int option)
        {
            if (trtime < 0 || trtime >= 83)
            {
                return "";
            }
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(LanguageUtil.GetLanguage());

            DateTime now = DateTime.UtcNow;
            return now.ToString("yyyy-MM-dd HH:mm", cultureInfo);
        }

        /// <summary>
        /// Formats a duration as one unit chosen by size. Zero, negative values and anything over
        /// 30 days all show NO_LIMIT.
        /// </summary>
        public static string GetTimeName(long time)
        {
            string retVal = "";

            // The 30-day bound is inclusive, so exactly 30 days still formats as days.
            if (time <= 0 || time > (TimeUtil.ONE_DAY_MILLISECONDS * 30))
            {
                return System.Windows.Application.Current.Resources["NO_LIMIT"].ToString();
            }
            if (time < 60000)
            {
                time = (time) / 1000;
                retVal = time.ToString() + " " + System.Windows.Application.Current.Resources["SECONDS"].ToString();
            }
            else if (time < 3600000)
            {
                time = time / 60000;
                retVal = time.ToString() + " " + System.Windows.Application.Current.Resources["SECONDS"].ToString();
            }
            else if (time < 86400000)
            {
                time = time / 3600000;
                retVal = time.ToString() + " " + System.Windows.Application.Current.Resources["HOURS"].ToString();
            }
            else if (time >= 86400000 * 7 && time < 86400000 * 8)
            {
                // Only a duration from 7 up to just under 8 days becomes weeks, and it always
                // divides to 1, e.g. 7.5 days gives "1" week. Longer or shorter day counts stay in
                // days.
                time = time / (86400000 * 7);
                retVal = time.ToString() + " " + System.Windows.Application.Current.Resources["WEEKS"].ToString();
            }
            else
            {
                time = time / 86400000;
                retVal = time.ToString() + " " + System.Windows.Application.Current.Resources["DAYS"].ToString();
            }

            // At this point time holds the count, not milliseconds, so English and Esperanto get a
            // plural "s" only when the shown count is above 1.
            if (time > 1 && (LanguageUtil.GetLanguage().Equals("en") || LanguageUtil.GetLanguage().Equals("eo")))
            {
                retVal += "s";
            }

            return retVal;
        }
        /// <summary>
        /// Splits a duration into whole days, hours and minutes by successive subtraction and joins
        /// the non-zero parts with spaces. Leftover seconds are dropped, so anything under a minute
        /// returns an empty string.
        /// </summary>
        public static string GetCustomTimeName(long customTime)
        {
            string retVal = "";

            // E.g. 90061000 ms gives 1 day, then 3661000 ms left gives 1 hour, then 61000 ms left
            // gives 1 minute.
            int day = (int)(customTime / (TimeUtil.ONE_DAY_MILLISECONDS));
            customTime -= day * TimeUtil.ONE_DAY_MILLISECONDS;
            int hour = (int)(customTime / TimeUtil.ONE_HOUR_MILLISECONDS);
            customTime -= hour * TimeUtil.ONE_HOUR_MILLISECONDS;
            int minute = (int)(customTime / TimeUtil.ONE_MINUTE_MILLISECONDS);

            // Exactly 7 days becomes "1" week; any other positive day count is shown as days.
            if (day >= 7 && day < 8)
            {
                retVal += "1 " + System.Windows.Application.Current.Resources["WEEKS"].ToString();
            }
            else if (day > 0)
            {
                retVal += day.ToString() + " " + System.Windows.Application.Current.Resources["DAYS"].ToString();
            }

            if (hour > 0)
            {
                // A space is added only when an earlier part exists, so the result never starts
                // with one.
                if (retVal != "")
                {
                    retVal += " ";
                }
                retVal += hour.ToString() + " " + System.Windows.Application.Current.Resources["HOURS"].ToString();
            }
            if (minute > 0)
            {
                if (retVal != "")
                {
                    retVal += " ";
                }
                retVal += minute.ToString() + " " + System.Windows.Application.Current.Resources["SECONDS"].ToString();
            }

            return retVal;
        }
    }
}
