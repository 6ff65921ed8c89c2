using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Oblezo.App.Converters;

/// <summary>
/// Multiplies the bound numbers, and the parameter when one is given: a position in seconds times
/// the timeline's pixels per second gives the position in pixels.
/// </summary>
public sealed class ProductConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        double product = parameter is null ? 1 : double.Parse(parameter.ToString()!, CultureInfo.InvariantCulture);
        foreach (var value in values)
        {
            // A binding not resolved yet counts as zero, so the element sits at the origin until
            // its data arrives.
            if (value is null || value == DependencyProperty.UnsetValue) return 0d;
            product *= System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        return double.IsFinite(product) ? product : 0d;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
