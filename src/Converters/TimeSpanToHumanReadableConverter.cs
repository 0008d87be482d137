/*
 * Produces the remaining-time text for a download from a ProjectComponents object, holding back an
 * estimate until elapsed time and speed make it meaningful.
 */
using Launcher.Components;
using Launcher.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Launcher.Converters
{
    [ValueConversion(typeof(ProjectComponents), typeof(string))]
    public class TimeSpanToHumanReadableConverter : IValueConverter
    {
        /// <summary>
        /// 100 * 1024 = 102400, compared against DownloadSpeed; anything slower shows the Unknown
        /// text.
        /// </summary>
        private const int SPEED_LOW_LIMIT = 100 * 1024; // KBytes / sec
        private const int TIME_DELAY_SPEED = 30; // Sec

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ProjectComponents components))
            {
                return default;
            }

            // For the first 30 seconds Calculating is shown whatever the speed; after that, speed
            // decides between Unknown and the formatted TimeRemaining.
            return components.TimeElapsed.TotalSeconds < TIME_DELAY_SPEED
                ? Resources.ResourceManager.GetString("ProgressBar.Calculating")
                : components.DownloadSpeed < SPEED_LOW_LIMIT
                    ? Resources.ResourceManager.GetString("ProgressBar.Unknown")
                    : FormatUtils.RemainingTimeToString(components.TimeRemaining);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
