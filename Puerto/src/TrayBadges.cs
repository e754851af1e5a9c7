/*
 * Draws and caches 32×32 notification-area icons for each tray state, with an optional count badge
 * in the Ready states. Update and Scanning are drawn as simple line glyphs. The other states scale
 * the application icon's artwork into place, recoloured to the state's colour. Icons are cached by
 * state and clamped count, and artwork by state, so repeated calls reuse both. Dispose releases
 * everything in both caches.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;



namespace Puerto;

internal sealed class TrayBadges : IDisposable
{
    /// <summary>
    /// Keyed by state and clamped count; states without a badge always store count 0.
    /// </summary>
    private readonly Dictionary<(TrayState State, int Count), Icon> icons = new();
    private readonly Dictionary<TrayState, Bitmap> artwork = new();
    /// <summary>
    /// Opaque region of the artwork, measured once from the first bitmap loaded and shared by every
    /// state. Tinting changes colour but not alpha, so the region stays valid.
    /// </summary>
    private Rectangle artworkBounds;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Ready states need at least one device not marked inventory-only. Otherwise the result
    /// depends only on whether recovery is possible: Recovery or Empty.
    /// </summary>
    public static TrayState ForInventory(IEnumerable<Device> inventory, bool canRecover) =>
        inventory.Any(device => !device.InventoryOnly)
            ? canRecover ? TrayState.ReadyWithRecovery : TrayState.Ready
            : canRecover ? TrayState.Recovery : TrayState.Empty;

    public Icon Get(TrayState state, int count = 0)
    {
        // Counts apply only to Ready states and are clamped to 0–10. For example, 15 becomes 10,
        // which renders as "9+", and (Empty, 5) shares the (Empty, 0) cache entry.
        count = state is TrayState.Ready or TrayState.ReadyWithRecovery
            ? Math.Clamp(count, 0, 10) : 0;
        var key = (state, count);
        if (icons.TryGetValue(key, out var cached))
            return cached;

        using var image = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var color = state switch
        {
            TrayState.Empty => Color.FromArgb(22, 166, 182),
            TrayState.Scanning or TrayState.Update => Color.FromArgb(116, 183, 255),
            TrayState.Recovery or TrayState.ReadyWithRecovery => Color.FromArgb(25, 185, 138),
            _ => Color.FromArgb(140, 203, 61)
        };
        using var halo = new SolidBrush(Color.FromArgb(25, 39, 43));
        using var pen = new Pen(color, 3)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        if (state == TrayState.Update)
        {
            graphics.DrawLines(pen, [new Point(8, 16), new Point(16, 24), new Point(24, 16)]);
            graphics.DrawLine(pen, 16, 4, 16, 23);
            graphics.DrawLine(pen, 6, 29, 26, 29);
        }
        else if (state == TrayState.Scanning)
        {
            graphics.DrawEllipse(pen, 5, 4, 16, 16);
            graphics.DrawLine(pen, 19, 19, 27, 27);
        }
        else
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            var source = Artwork(state, color);
            var visible = artworkBounds;
            // Fits the longer side of the visible region to 32 pixels and centres the shorter
            // side. For a 48×56 region the scale is 32/56 ≈ 0.571, giving 27.4×32 drawn at x ≈
            // 2.3.
            var scale = 32f / Math.Max(visible.Width, visible.Height);
            var width = visible.Width * scale;
            var height = visible.Height * scale;
            graphics.DrawImage(source, new RectangleF((32 - width) / 2, (32 - height) / 2,
                width, height), visible, GraphicsUnit.Pixel);
            if (count > 0)
            {
                // The badge circle covers the lower-right 20×20 corner over a dark halo. "9+" uses
                // a 12 px font so two characters fit, and single digits use 18 px.
                var bounds = new Rectangle(12, 12, 20, 20);
                graphics.FillEllipse(halo, bounds);
                using var stroke = new Pen(color, 1.5f);
                graphics.DrawEllipse(stroke, 12.75f, 12.75f, 18.5f, 18.5f);
                using var font = new Font("Segoe UI", count == 10 ? 12 : 18, FontStyle.Bold,
                    GraphicsUnit.Pixel);
                using var centered = new StringFormat(StringFormat.GenericTypographic)
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                    FormatFlags = StringFormatFlags.NoWrap
                };
                graphics.DrawString(count == 10 ? "9+" : count.ToString(), font, Brushes.White,
                    bounds, centered);
            }
        }
        // Icon.FromHandle does not own the GetHicon handle. The cached clone lets the handle be
        // released with DestroyIcon in finally, once the borrowed wrapper is disposed.
        var handle = image.GetHicon();
        try
        {
            using var borrowed = Icon.FromHandle(handle);
            return icons[key] = (Icon)borrowed.Clone();
        }
        finally { DestroyIcon(handle); }
    }

    private Bitmap Artwork(TrayState state, Color target)
    {
        // ReadyWithRecovery reuses the Recovery artwork, and Empty keeps the icon's original
        // colours.
        var artworkState = state == TrayState.ReadyWithRecovery
            ? TrayState.Recovery : state;
        if (artwork.TryGetValue(artworkState, out var cached))
            return cached;
        using var stream = System.Windows.Application.GetResourceStream(
            new Uri("/usbext;component/Assets/Puerto.ico", UriKind.Relative)).Stream;
        using var icon = new Icon(stream, 64, 64);
        var bitmap = icon.ToBitmap();
        if (artworkBounds.IsEmpty)
            artworkBounds = VisibleBounds(bitmap);
        if (artworkState != TrayState.Empty)
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                // Only visible pixels with hue 67–155 and saturation of at least 0.14 are
                // recoloured; everything else is left as drawn.
                if (pixel.A == 0 || pixel.GetHue() is < 67f or > 155f ||
                    pixel.GetSaturation() < 0.14)
                    continue;
                var brightness = Math.Max(pixel.R, Math.Max(pixel.G, pixel.B));
                var low = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B));
                var chroma = brightness - low;
                var maxTarget = Math.Max(target.R, Math.Max(target.G, target.B));
                var minTarget = Math.Min(target.R, Math.Min(target.G, target.B));
                // Keeps the pixel's minimum channel and chroma but takes the target's hue. With
                // target (140, 203, 61) and pixel (40, 160, 80), low is 40, chroma is 120 and the
                // target range is 142, so the new pixel is (40 + 79·120/142, 160, 40) = (106, 160,
                // 40) using integer division.
                int Tint(int component) =>
                    low + (component - minTarget) * chroma / (maxTarget - minTarget);
                bitmap.SetPixel(x, y, Color.FromArgb(pixel.A,
                    Tint(target.R), Tint(target.G), Tint(target.B)));
            }
        }
        return artwork[artworkState] = bitmap;
    }

    /// <summary>
    /// Returns the tight box around pixels with alpha of at least 80, or the whole image when no
    /// pixel qualifies. Right and bottom get +1 because FromLTRB treats them as exclusive.
    /// </summary>
    private static Rectangle VisibleBounds(Bitmap image)
    {
        var left = image.Width;
        var top = image.Height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                if (image.GetPixel(x, y).A < 80) continue;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }
        return right < 0
            ? new Rectangle(0, 0, image.Width, image.Height)
            : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    public void Dispose()
    {
        foreach (var icon in icons.Values) icon.Dispose();
        foreach (var image in artwork.Values) image.Dispose();
    }
}
