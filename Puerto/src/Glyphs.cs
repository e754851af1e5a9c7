using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Puerto;

/// <summary>
/// Line glyphs drawn on a 16×16 grid and stroked, so they follow the theme colour at any size.
/// </summary>
internal static class Glyphs
{
    static readonly Dictionary<string, Geometry> Known = new Dictionary<string, string>
    {
        ["info"] = "M1.5,8 A6.5,6.5 0 1 1 14.5,8 A6.5,6.5 0 1 1 1.5,8 Z M8,7 V11.5 M8,4.6 V4.7",
        ["stop"] = "M3.5,3.5 L12.5,12.5 M12.5,3.5 L3.5,12.5",
        ["disk"] = "M1.5,4.5 H14.5 V11.5 H1.5 Z M4,8 H4.1 M7,8 H12",
        ["settings"] = "M5.5,8 A2.5,2.5 0 1 1 10.5,8 A2.5,2.5 0 1 1 5.5,8 Z M8,1.5 V3.5 M8,12.5 V14.5 M1.5,8 H3.5 "
            + "M12.5,8 H14.5 M3.4,3.4 L4.8,4.8 M11.2,11.2 L12.6,12.6 M3.4,12.6 L4.8,11.2 M11.2,4.8 L12.6,3.4",
        ["play"] = "M4.5,2.5 L13,8 L4.5,13.5 Z",
        ["lock"] = "M3,7.5 H13 V14 H3 Z M5,7.5 V5 A3,3 0 0 1 11,5 V7.5",
        ["bell"] = "M2.5,11.5 H13.5 M4.5,11.5 V7 A3.5,3.5 0 0 1 11.5,7 V11.5 M6.5,13.8 H9.5",
        ["download"] = "M8,2 V10.5 M4.5,7 L8,10.5 L11.5,7 M2.5,13.5 H13.5",
        ["refresh"] = "M13,8 A5,5 0 1 1 11.54,4.46 M11.8,1.5 L11.6,4.5 L8.6,4.3",
        ["view"] = "M1.5,8 Q8,1.5 14.5,8 Q8,14.5 1.5,8 Z M6,8 A2,2 0 1 1 10,8 A2,2 0 1 1 6,8 Z",
        ["open"] = "M9.5,2.5 H13.5 V6.5 M13.5,2.5 L7.5,8.5 M11.5,9.5 V13.5 H2.5 V4.5 H6.5",
        ["eject"] = "M8,3 L13.5,9 H2.5 Z M2.5,12.5 H13.5",
        ["return"] = "M5.5,3.5 L2.5,6.5 L5.5,9.5 M2.5,6.5 H10 A3.5,3.5 0 0 1 10,13.5 H6",
        ["network"] = "M5.5,1.5 H10.5 V5.5 H5.5 Z M8,5.5 V8.5 M3,8.5 H13 M3,8.5 V10.5 M13,8.5 V10.5 "
            + "M1.5,10.5 H4.5 V14 H1.5 Z M11.5,10.5 H14.5 V14 H11.5 Z",
        ["power"] = "M5,3.8 A5.2,5.2 0 1 0 11,3.8 M8,1.5 V7.5",
        ["usb"] = "M8,1.5 V11.5 M6.5,3 L8,1.5 L9.5,3 M6.5,13 A1.5,1.5 0 1 0 9.5,13 A1.5,1.5 0 1 0 6.5,13 Z "
            + "M8,9.5 L4.5,7 V5.5 M8,8 L11.5,5.5 V4.5 M3.5,4 H5.5 V5.5 H3.5 Z M10.5,2.5 H12.5 V4.5 H10.5 Z",
    }.ToDictionary(entry => entry.Key, entry =>
    {
        var geometry = Geometry.Parse(entry.Value);
        geometry.Freeze();
        return geometry;
    });

    /// <summary>The geometry of a named glyph, or null when the name is unknown.</summary>
    internal static Geometry? Resolve(string name) => Known.GetValueOrDefault(name);

    /// <summary>
    /// A named glyph becomes a stroked path of the given size; any other symbol, such as "⏏" or a
    /// character the user chose, is drawn as text.
    /// </summary>
    internal static FrameworkElement Draw(string symbol, Brush brush, double size)
    {
        if (Resolve(symbol) is not { } geometry)
            return new TextBlock
            {
                Text = symbol, Foreground = brush, FontSize = size * 0.8, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        // The path keeps the 16-unit grid and the Viewbox scales it, stroke included.
        return new Viewbox
        {
            Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
            Child = new Path
            {
                Data = geometry, Stroke = brush, StrokeThickness = 1.4, Width = 16, Height = 16,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            },
        };
    }
}
