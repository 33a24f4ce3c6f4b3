/*
 * One-way converter that turns true into Visible and false into Collapsed; a null or non-bool
 * value throws on the cast, and converting back throws NotImplementedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brimerel.MIP.Platform.Simulator.Converters
{
    public class BooleanVisibilityCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((bool)value) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
