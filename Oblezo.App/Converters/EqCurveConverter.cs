using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Oblezo.App.ViewModels;
using Oblezo.Audio;

namespace Oblezo.App.Converters;

/// <summary>
/// The console's response line: the summed response of the enabled bands (EqResponse), from 20 Hz
/// to 20 kHz on a log scale, ±18 dB from the middle line. Bound values: the bands, EqRevision (only
/// so that the line is drawn again when the curve moves), EqEnabled, width, height.
/// </summary>
public sealed class EqCurveConverter : IMultiValueConverter
{
    private const double MinHz = 20;
    private const double MaxHz = 20000;
    private const double RangeDb = 18;
    private const int Points = 240;

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length < 5 || values[0] is not IEnumerable<EqBandViewModel> bands
            || values[3] is not double width || values[4] is not double height || width <= 0 || height <= 0)
            return Geometry.Empty;

        var frequencies = new double[Points];
        var decibels = new double[Points];
        for (int i = 0; i < Points; i++)
            frequencies[i] = MinHz * Math.Pow(MaxHz / MinHz, i / (double)(Points - 1));
        // With the EQ switched off the line stays flat, as the sound does.
        if (values[2] is true)
        {
            foreach (var band in bands.Where(b => b.Enabled))
                EqResponse.AddBand(band.Settings, frequencies, decibels);
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            for (int i = 0; i < Points; i++)
            {
                double y = height / 2 - Math.Clamp(decibels[i], -RangeDb, RangeDb) / RangeDb * (height / 2);
                var point = new Point(i * width / (Points - 1), y);
                if (i == 0) context.BeginFigure(point, isFilled: false, isClosed: false);
                else context.LineTo(point, true, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
