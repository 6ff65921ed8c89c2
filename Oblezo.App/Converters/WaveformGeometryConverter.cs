using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Oblezo.App.Converters;

/// <summary>
/// Draws waveform peaks (0–1, one per slice of the file) as a filled shape mirrored around the
/// middle line, in the size of the element that shows it. Bound values: peaks, width, height.
/// </summary>
public sealed class WaveformGeometryConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length < 3 || values[0] is not float[] { Length: > 0 } peaks
            || values[1] is not double width || values[2] is not double height || width <= 0 || height <= 0)
            return Geometry.Empty;

        double middle = height / 2;
        double step = width / Math.Max(1, peaks.Length - 1);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The upper edge runs left to right, then the lower edge comes back, closing one shape.
            context.BeginFigure(new Point(0, middle), isFilled: true, isClosed: true);
            for (int i = 0; i < peaks.Length; i++)
                context.LineTo(new Point(i * step, middle - Math.Clamp(peaks[i], 0f, 1f) * middle), true, false);
            for (int i = peaks.Length - 1; i >= 0; i--)
                context.LineTo(new Point(i * step, middle + Math.Clamp(peaks[i], 0f, 1f) * middle), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
