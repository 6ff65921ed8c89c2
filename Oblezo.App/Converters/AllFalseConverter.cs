using System.Globalization;
using System.Windows.Data;

namespace Oblezo.App.Converters;

/// <summary>
/// True when none of the bound flags is set. The studio's convert button follows the selected
/// track's loading and lock flags this way, which change without the studio raising CanConvert.
/// </summary>
public sealed class AllFalseConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.All(v => v is false);

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
