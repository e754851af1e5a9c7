/*
 * Cleans up user-entered hex colours and builds the named colour set for the light, dark and
 * black-lime themes. In that set, background, text and line colours are fixed per theme. The
 * accent is adjusted step by step until it reaches a 4.5:1 contrast ratio against both the canvas
 * and the surface colours. The hover and selection tints are then mixed from the surface and the
 * final accent.
 */
using System.Globalization;
using System.Windows.Media;


namespace Puerto;

internal static class ThemePalette
{
    public const string Jade = "#0B856F";
    public const string Lime = "#B8EE52";

    /// <summary>
    /// Strips whitespace and every leading '#', then accepts exactly six hex digits. For example, "
    /// #0b856f " becomes "#0B856F", while null, "0B856" or "GGGGGG" return null.
    /// </summary>
    public static string? Normalize(string? input)
    {
        var candidate = input?.Trim().TrimStart('#');
        return candidate?.Length == 6
            && uint.TryParse(candidate, NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out _)
            ? "#" + candidate.ToUpperInvariant()
            : null;
    }

    public static Dictionary<string, Color> Create(bool dark, string? selected,
        bool blackLime = false)
    {
        // Black-lime only takes effect in dark mode; in light mode the flag is ignored.
        blackLime = dark && blackLime;
        var canvas = Parse(blackLime ? "#000000" : dark ? "#14171D" : "#F4F6FA");
        var surface = Parse(blackLime ? "#131611" : dark ? "#1C2028" : "#FFFFFF");
        var ink = Parse(dark ? "#F0F3F9" : "#182333");
        // Black-lime forces Lime over any selection, and an invalid selection falls back to Jade.
        var accent = Parse(blackLime ? Lime : Normalize(selected) ?? Jade);
        // Each pass moves the accent 12% toward white (dark) or black (light), so a 0 channel
        // heading to 255 becomes round(30.6) = 31. The loop gives up after 24 passes even if the
        // ratio is still below 4.5.
        for (var attempt = 0; attempt < 24
            && Math.Min(Contrast(accent, surface), Contrast(accent, canvas)) < 4.5; attempt++)
        {
            accent = Mix(accent, dark ? Colors.White : Colors.Black, 0.12);
        }
        return new Dictionary<string, Color>
        {
            ["Canvas"] = canvas,
            ["Surface"] = surface,
            ["Ink"] = ink,
            ["Accent"] = accent,
            ["Line"] = Parse(blackLime ? "#47503D" : dark ? "#3D4655" : "#CCD5E2"),
            ["Muted"] = Parse(blackLime ? "#B8C1AD" : dark ? "#B6C0CF" : "#536477"),
            ["Hover"] = Mix(surface, ink, 0.085),
            ["Selected"] = Mix(surface, accent, dark ? 0.18 : 0.13)
        };
    }

    /// <summary>
    /// Computes the sRGB relative-luminance contrast ratio, which ranges from 1 to 21 and does not
    /// depend on argument order. For black against white, (1 + 0.05) / (0 + 0.05) = 21.
    /// </summary>
    internal static double Contrast(Color a, Color b)
    {
        double Linear(byte value) =>
            value / 255d is var channel && channel <= 0.04045
                ? channel / 12.92
                : Math.Pow((channel + 0.055) / 1.055, 2.4);
        double Light(Color color) =>
            0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        var x = Light(a);
        var y = Light(b);
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    private static Color Parse(string hex) =>
        (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Interpolates each channel linearly, so a proportion of 0 gives a and 1 gives b. The result
    /// is always opaque because FromRgb drops alpha.
    /// </summary>
    private static Color Mix(Color a, Color b, double proportion)
    {
        byte Channel(byte from, byte to) =>
            (byte)Math.Round(from + (to - from) * proportion);
        return Color.FromRgb(Channel(a.R, b.R), Channel(a.G, b.G), Channel(a.B, b.B));
    }
}
