/*
 * WPF one-way converter that hides an element once a value reaches a threshold. A boxed double of
 * 100 or more gives Collapsed. Every other input gives Visible, including null and non-double
 * numbers.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Windows.Data;

namespace midaLio
{
    public sealed class ThresholdVisibilityConverter : IValueConverter
    {
        public ThresholdVisibilityConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An int such as 150 fails this type test and so stays Visible; NaN also stays Visible
            // because NaN >= 100 is false.
            if (value is double)
            {
                var num = (double)value;
                if (num >= 100)
                    return System.Windows.Visibility.Collapsed;
            }
            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
