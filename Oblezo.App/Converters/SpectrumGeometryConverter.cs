using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Oblezo.Audio;

namespace Oblezo.App.Converters;

/// <summary>
/// The console's spectrum as a filled shape under the response line, on the same 20 Hz–20 kHz log
/// scale. The spectrum holds 1024 bins in dB, each 44100 / 2048 Hz wide; -72 dB sits on the floor
/// and -16 dB reaches the top, as in the voice screen's bars. Bound values: spectrum, width, height.
/// </summary>
public sealed class SpectrumGeometryConverter : IMultiValueConverter
{
    private const double MinHz = 20;
    private const double MaxHz = 20000;
    private const double BinHz = 44100d / SpectrumTapSampleProvider.FftSize;
    private const double ColumnPixels = 3;

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length < 3 || values[0] is not float[] { Length: > 0 } spectrum
            || values[1] is not double width || values[2] is not double height || width <= 0 || height <= 0)
            return Geometry.Empty;

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(0, height), isFilled: true, isClosed: true);
            for (double x = 0; x <= width; x += ColumnPixels)
            {
                // Each column takes the loudest bin of the frequencies it covers; low columns are
                // narrower than one bin and read the bin they fall in.
                double from = MinHz * Math.Pow(MaxHz / MinHz, x / width);
                double to = MinHz * Math.Pow(MaxHz / MinHz, Math.Min(width, x + ColumnPixels) / width);
                int low = (int)(from / BinHz);
                int high = Math.Max(low, (int)(to / BinHz));
                float peak = float.MinValue;
                for (int bin = low; bin <= high && bin < spectrum.Length; bin++)
                    peak = Math.Max(peak, spectrum[bin]);
                double level = Math.Clamp((peak + 72) / 56, 0, 1);
                context.LineTo(new Point(x, height - level * height), true, false);
            }
            context.LineTo(new Point(width, height), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
