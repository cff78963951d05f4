/*
 * WPF value converter that negates a bool in both directions, so a binding can show the opposite
 * of a flag; any non-bool value, including null, becomes false.
 */
using System;
using System.Globalization;
using System.Windows.Data; 

namespace midaLio
{
    public sealed class InverseBoolConverter : IValueConverter
    {
        public InverseBoolConverter() { }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool flag ? !(flag) : false;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool flag ? !(flag) : false;
        }
    }
}
