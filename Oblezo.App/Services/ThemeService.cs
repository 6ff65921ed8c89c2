using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Oblezo.App.Services;

/// <summary>
/// The accent colour of the whole interface, held in the application resource "AccentBrush".
/// Choosing one is a Premium feature; everyone else keeps the original violet.
/// </summary>
public static class ThemeService
{
    private const string Default = "#8B5CF6";

    /// <summary>The swatches offered in the settings, the original violet first.</summary>
    public static IReadOnlyList<string> Presets { get; } =
        ["#8B5CF6", "#3B82F6", "#06B6D4", "#10B981", "#84CC16", "#F59E0B", "#FF8800", "#EF4444", "#EC4899"];

    /// <summary>The accent in use, as "#RRGGBB".</summary>
    public static string Current { get; private set; } = Default;

    /// <summary>Reads "#RRGGBB" or "RRGGBB" (any case, spaces around allowed); null for anything else.</summary>
    public static Color? Parse(string? text)
    {
        var hex = text?.Trim().TrimStart('#');
        if (hex is not { Length: 6 }
            || !int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
        {
            return null;
        }
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>Applies the chosen accent for a Premium member; otherwise, or when it is not a colour, the original violet.</summary>
    public static void Apply(string? accent, bool isPremium)
    {
        var color = (isPremium ? Parse(accent) : null) ?? Parse(Default)!.Value;
        Current = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        if (Application.Current is not { } app) return;
        // The views take AccentBrush as a StaticResource: recolouring the brush they share updates
        // them at once; a frozen one can only be replaced, which reaches the windows opened later.
        if (app.Resources["AccentBrush"] is SolidColorBrush { IsFrozen: false } shared)
        {
            shared.Color = color;
        }
        else
        {
            app.Resources["AccentBrush"] = new SolidColorBrush(color);
        }
    }
}
