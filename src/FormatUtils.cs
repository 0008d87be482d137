/*
 * Turns byte counts and remaining times into short display text, taking unit words from the
 * localized resources.
 */
using System;

namespace Launcher
{
    static class FormatUtils
    {
        private const int TIME_MAX_DISPLAY = 3600 * 3; // 3 hours

        /// <summary>
        /// Uses 1024 steps: 1536 bytes gives 1.5 KB. For MB and GB, integer division truncates
        /// first, so 2,500,000 bytes becomes 2441 KB, then 2.4 MB. Zero or negative sizes show a
        /// dash.
        /// </summary>
        public static string FileSizeToString(long FileSize)
        {
            if (FileSize <= 0L)
                return "-";
            if (FileSize < 1024)
                return FileSize.ToString("# " + Properties.Resources.common_FILESIZE_B);
            if (FileSize < 1048576)
                return (FileSize / 1024.0).ToString("0.# " + Properties.Resources.common_FILESIZE_KB);
            if (FileSize < 1073741824)
                return (FileSize / 1024 / 1024.0).ToString("0.#" + Properties.Resources.common_FILESIZE_MB);
            return (FileSize / 1024 / 1024 / 1024.0).ToString("0.# " + Properties.Resources.common_FILESIZE_GB);
        }

        /// <summary>
        /// From one hour up to 10800 seconds the Hours and Minutes components are shown, so 1 h 25
        /// min gives 1 and 25 with their unit words; at or above that, a fixed phrase.
        /// </summary>
        public static string RemainingTimeToString(TimeSpan time)
        {
            if (time.TotalSeconds <= 60.0)
                return Properties.Resources.common_TIME_LessThanAMinute;
            if (time.TotalMinutes <= 5.0)
                return Properties.Resources.common_TIME_ACoupleOfMinutes;
            if (time.TotalMinutes <= 60.0)
                return time.TotalMinutes.ToString("0 " + Properties.Resources.common_TIME_Minutes);
            return time.TotalSeconds >= TIME_MAX_DISPLAY ? Properties.Resources.common_TIME_ACoupleOfHours : time.Hours.ToString("0 ") + Properties.Resources.common_TIME_Hours + time.Minutes.ToString(" 0 ") + Properties.Resources.common_TIME_Minutes;
        }
    }
}
