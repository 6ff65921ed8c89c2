using System.Globalization;
using System.Windows.Data;

namespace Oblezo.App.Converters;

/// <summary>
/// Lets a slider move a frequency on a log scale: the slider holds log10(Hz), so each octave takes
/// the same length (20 Hz is 1.3, 20 kHz is 4.3). Back from the slider, the frequency is rounded to
/// a whole hertz.
/// </summary>
public sealed class LogScaleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => Math.Log10(Math.Max(1, System.Convert.ToDouble(value, CultureInfo.InvariantCulture)));

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => Math.Round(Math.Pow(10, System.Convert.ToDouble(value, CultureInfo.InvariantCulture)));
}
