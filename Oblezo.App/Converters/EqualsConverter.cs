using System.Globalization;
using System.Windows.Data;

namespace Oblezo.App.Converters;

/// <summary>
/// True when the two bound values are equal: marks the format pill that matches the chosen format.
/// </summary>
public sealed class EqualsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length == 2 && Equals(values[0], values[1]);

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
