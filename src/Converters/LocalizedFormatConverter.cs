/*
 * Formats a string for WPF multi-bindings: the first bound value is the composite format, and the
 * remaining values fill its placeholders in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Launcher.Converters
{
    public class LocalizedFormatConverter: IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(values?.ElementAtOrDefault(0) is string format))
            {
                return default;
            }

            List<object> list = new List<object>();
            // The loop starts at 1 so that values[1] fills {0}; with values "{0} of {1}", 3, 5 the
            // result is "3 of 5".
            for (int i = 1; i < values.Length; i++)
            {
                list.Add(values?.ElementAtOrDefault(i));
            }

            return string.Format(format, list.ToArray());
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
