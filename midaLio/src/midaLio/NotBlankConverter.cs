using System;
using System.Windows.Data;

namespace midaLio;

/// <summary>
/// WPF value converter: tells whether a value is a string that holds non-whitespace text.
/// </summary>
public sealed class NotBlankConverter : IValueConverter
{
	/// <summary>
	/// WPF converter entry point: returns <c>true</c> when the value is a string containing text other than whitespace;
	/// otherwise <c>false</c>.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	{
		return !string.IsNullOrWhiteSpace(value as string);
	}

	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
