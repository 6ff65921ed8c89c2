using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Oblezo.App.Converters;

/// <summary>
/// Width of a span on the timeline: (end − start) × pixels per second, never negative. The values
/// are bound in that order: start, end, scale.
/// </summary>
public sealed class SpanWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length < 3 || values.Any(v => v is null || v == DependencyProperty.UnsetValue)) return 0d;
        double start = System.Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
        double end = System.Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
        double scale = System.Convert.ToDouble(values[2], CultureInfo.InvariantCulture);
        double width = (end - start) * scale;
        return double.IsFinite(width) ? Math.Max(0, width) : 0d;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
