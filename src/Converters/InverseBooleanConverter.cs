/*
 * Negates a bound boolean in both directions, so ConvertBack mirrors Convert. Any non-bool input,
 * including null, yields false.
 */
using System.Globalization;
using System.Windows.Data;

namespace BioSortAI.Converters;

/// <summary>Maps <c>true</c> &lt;-&gt; <c>false</c>; non-boolean inputs become <c>false</c>.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : false;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : false;
}
