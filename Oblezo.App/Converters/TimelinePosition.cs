using System.Globalization;

namespace Oblezo.App.Converters;

/// <summary>
/// Writes a timeline position the French way: one decimal after a comma, with minutes once past
/// 60 s (2 → "2,0", 2.5 → "2,5", 90 → "1:30,0").
/// </summary>
public static class TimelinePosition
{
    public static string Format(double seconds)
    {
        // Rounded first, so 59.96 reads "1:00,0" and never "60,0".
        double tenths = Math.Round(Math.Max(0, seconds) * 10, MidpointRounding.AwayFromZero);
        int minutes = (int)(tenths / 600);
        double rest = (tenths - minutes * 600) / 10;
        string text = minutes > 0
            ? minutes.ToString(CultureInfo.InvariantCulture) + ":" + rest.ToString("00.0", CultureInfo.InvariantCulture)
            : rest.ToString("0.0", CultureInfo.InvariantCulture);
        // The comma is put in by hand, so the text is the same whatever the machine's culture.
        return text.Replace('.', ',');
    }
}
