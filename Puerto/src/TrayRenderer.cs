/*
 * Paints the tray context menu in a flat theme drawn from one palette dictionary, and renders
 * vector glyphs into small bitmaps for its items. The renderer keeps the palette for its own
 * painting and also passes it to a nested ProfessionalColorTable, so the base renderer's fallback
 * painting uses the same colours. Each lookup indexes the dictionary directly, so the palette must
 * contain Surface, Line, Hover, Selected, Ink, Muted and Accent. Colours are converted from WPF to
 * GDI+ on every paint call rather than cached.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DrawingBrush = System.Drawing.SolidBrush;
using MediaColor = System.Windows.Media.Color;
using MediaPen = System.Windows.Media.Pen;
using MediaPenLineCap = System.Windows.Media.PenLineCap;
using MediaPenLineJoin = System.Windows.Media.PenLineJoin;
using MediaSolidBrush = System.Windows.Media.SolidColorBrush;
using MediaImaging = System.Windows.Media.Imaging;

namespace Puerto;

/// <summary>
/// Draws the compact tray menu with resolution-independent WPF glyphs.
/// </summary>
internal sealed class TrayRenderer : ToolStripProfessionalRenderer
{
	private readonly Dictionary<string, MediaColor> colors;

	/// <summary>
	/// The palette from ThemePalette.Create paints both the items and the base colour table.
	/// </summary>
	internal TrayRenderer(Dictionary<string, MediaColor> colors) : base(new TrayColors(colors)) => this.colors = colors;

	/// <summary>
	/// Enabled items use Ink and disabled ones use Muted; a key missing from the palette throws
	/// KeyNotFoundException from the indexer.
	/// </summary>
	internal static Color TextColor(Dictionary<string, MediaColor> colors, bool enabled) =>
		TrayColors.ToDrawing(colors[enabled ? "Ink" : "Muted"]);

	protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
	{
		e.Graphics.Clear(TrayColors.ToDrawing(colors["Surface"]));
	}

	/// <summary>
	/// Fills the image margin with the plain Surface colour, so the professional renderer's
	/// gradient strip beside the icons does not appear.
	/// </summary>
	protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
	{
		using var brush = new DrawingBrush(TrayColors.ToDrawing(colors["Surface"]));
		e.Graphics.FillRectangle(brush, e.AffectedBounds);
	}

	/// <summary>
	/// Fits the glyph for symbol into a 12-unit box centred on a 16x16 bitmap, stroked with a round
	/// 1.4-pixel Accent pen. When Resolve returns null for symbol, the "info" glyph is drawn
	/// instead.
	/// </summary>
	internal Bitmap CreateIcon(string symbol)
	{
		var geometry = Glyphs.Resolve(symbol) ?? Glyphs.Resolve("info")!;
		var brush = new MediaSolidBrush(colors["Accent"]);
		var visual = new System.Windows.Media.DrawingVisual();
		var bounds = geometry.Bounds;
		// Example: bounds 24 wide and 12 high give scale 0.5, so the glyph becomes 12x6 and the
		// outer translate is (2, 5).
		var scale = 12d / Math.Max(bounds.Width, bounds.Height);
		using (var drawing = visual.RenderOpen())
		{
			drawing.PushTransform(new System.Windows.Media.TranslateTransform((16d - bounds.Width * scale) / 2d, (16d - bounds.Height * scale) / 2d));
			drawing.PushTransform(new System.Windows.Media.ScaleTransform(scale, scale));
			// The transform pushed last applies to the geometry first: the glyph is moved to the
			// origin, then scaled, then centred.
			drawing.PushTransform(new System.Windows.Media.TranslateTransform(-bounds.X, -bounds.Y));
			// The thickness is divided by scale because the pen is scaled along with the geometry,
			// which keeps the stroke at 1.4 pixels.
			var pen = new MediaPen(brush, 1.4 / scale)
			{
				StartLineCap = MediaPenLineCap.Round, EndLineCap = MediaPenLineCap.Round,
				LineJoin = MediaPenLineJoin.Round
			};
			drawing.DrawGeometry(null, pen, geometry);
		}

		// At 96 DPI one WPF unit is one pixel, so the 16x16 layout above maps exactly onto the
		// bitmap.
		var rendered = new MediaImaging.RenderTargetBitmap(16, 16, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
		rendered.Render(visual);
		var encoder = new MediaImaging.PngBitmapEncoder();
		encoder.Frames.Add(MediaImaging.BitmapFrame.Create(rendered));
		using var stream = new MemoryStream();
		encoder.Save(stream);
		stream.Position = 0;
		// A GDI+ Bitmap built from a stream needs that stream for its lifetime, so the pixels are
		// copied into an independent Bitmap before the stream is disposed.
		using var decoded = new Bitmap(stream);
		return new Bitmap(decoded);
	}

	protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
	{
		// Only enabled items that are hovered or pressed get a highlight; every other item keeps
		// the cleared background.
		if (!e.Item.Enabled || (!e.Item.Selected && !e.Item.Pressed)) return;
		// Example: an item 100x22 gives an inset rectangle of 94x18 at (3, 2), so radius is 5 and
		// diameter is 10.
		var rectangle = new Rectangle(3, 2, Math.Max(1, e.Item.Width - 6), Math.Max(1, e.Item.Height - 4));
		var radius = Math.Min(5, rectangle.Height / 2);
		using var path = new GraphicsPath();
		int diameter = radius * 2;
		// With a rectangle height of 1 or 2, the radius rounds to 0 and nothing is painted.
		if (diameter < 2) return;
		// The four corner arcs are added clockwise from the top-left, and CloseFigure joins them
		// with straight edges.
		path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
		path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
		path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
		path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
		path.CloseFigure();
		// The previous smoothing mode is restored afterwards so other items drawn on the same
		// Graphics are not antialiased.
		var smoothing = e.Graphics.SmoothingMode;
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using var brush = new DrawingBrush(TrayColors.ToDrawing(colors[e.Item.Pressed ? "Selected" : "Hover"]));
		e.Graphics.FillPath(brush, path);
		e.Graphics.SmoothingMode = smoothing;
	}

	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
	{
		// Labels always use the muted colour, even when they are enabled.
		e.TextColor = TextColor(colors, e.Item.Enabled && e.Item is not ToolStripLabel);
		if (e.Item is ToolStripMenuItem)
		{
			var bounds = e.TextRectangle;
			// The text rectangle is stretched to the full item height, and the Bottom flag is
			// removed so it cannot conflict with VerticalCenter.
			e.TextRectangle = new Rectangle(bounds.X, 0, bounds.Width, e.Item.Height);
			e.TextFormat = (e.TextFormat & ~TextFormatFlags.Bottom)
				| TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
		}
		base.OnRenderItemText(e);
	}

	protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
	{
		e.ArrowColor = TrayColors.ToDrawing(colors["Ink"]);
		base.OnRenderArrow(e);
	}

	/// <summary>
	/// Maps the professional renderer's colour slots onto palette keys. Begin and end gradients use
	/// the same key, so every gradient paints flat.
	/// </summary>
	private sealed class TrayColors : ProfessionalColorTable
	{
		private readonly Dictionary<string, MediaColor> palette;

		/// <summary>
		/// The alpha channel is dropped, so every converted colour is fully opaque.
		/// </summary>
		internal static Color ToDrawing(MediaColor color) => Color.FromArgb(color.R, color.G, color.B);

		public TrayColors(Dictionary<string, MediaColor> palette) => this.palette = palette;

		private Color Get(string key) => ToDrawing(palette[key]);

		public override Color ToolStripDropDownBackground => Get("Surface");
		public override Color ImageMarginGradientBegin => Get("Surface");
		public override Color ImageMarginGradientMiddle => Get("Surface");
		public override Color ImageMarginGradientEnd => Get("Surface");
		public override Color MenuBorder => Get("Line");
		public override Color MenuItemBorder => Get("Line");
		public override Color MenuItemSelected => Get("Hover");
		public override Color MenuItemSelectedGradientBegin => Get("Hover");
		public override Color MenuItemSelectedGradientEnd => Get("Hover");
		public override Color MenuItemPressedGradientBegin => Get("Selected");
		public override Color MenuItemPressedGradientEnd => Get("Selected");
		public override Color SeparatorDark => Get("Line");
		public override Color SeparatorLight => Get("Line");
	}
}

/// <summary>
/// Describes one installer published by the remote update feed.
/// </summary>
internal sealed record UpdateRelease(Version Version, Uri Installer, string Sha256);
