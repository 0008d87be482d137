/*
 * Turns a component state into a taskbar progress style, so the taskbar shows downloading, paused,
 * busy or failed work.
 */
using Launcher.Components;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Shell;

namespace Launcher.Converters
{
    [ValueConversion(typeof(ComponentState), typeof(TaskbarItemProgressState))]
    public class StateToTaskbarConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // When the binding target is not a taskbar progress state, None is returned without
            // reading value.
            if (targetType != typeof(TaskbarItemProgressState))
            {
                return TaskbarItemProgressState.None;
            }

            // Requesting and Waiting share the indeterminate style; Ready, Undefined and the
            // remaining states clear the indicator with None.
            return (ComponentState)value switch
            {
                ComponentState.Downloading => TaskbarItemProgressState.Normal,
                ComponentState.Suspended => TaskbarItemProgressState.Paused,
                ComponentState.Waiting => TaskbarItemProgressState.Indeterminate,
                ComponentState.Requesting => TaskbarItemProgressState.Indeterminate,
                ComponentState.Error => TaskbarItemProgressState.Error,
                _ => TaskbarItemProgressState.None
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
