/*
 * Shows a borderless, topmost progress card for the update flow, built entirely in code from
 * brushes in the source window's resources. Callers switch it between states: Checking swaps the
 * glyph and text, Percent drives the bar during download, and Installing locks the display. One
 * shared TranslateTransform gives every glyph the same bobbing animation, so swapped glyphs keep
 * moving. Dispose stops that animation and closes the window.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Puerto;

/// <summary>
/// Shows clear progress while an update is checked, downloaded and installed.
/// </summary>
internal sealed class UpdateOperationWindow : Window, IDisposable
{
	private readonly TextBlock label;
	private readonly ProgressBar progress;
	private readonly string versionLabel;
	private readonly Border iconFrame;
	private readonly Brush accent;
	private readonly TranslateTransform motion = new();
	/// <summary>
	/// Once set, later download progress reports cannot overwrite the installing state.
	/// </summary>
	private bool installing;

	internal UpdateOperationWindow(Window source, Version version)
	{
		// FindResource throws when a key is missing, so the source must provide Accent, Selected,
		// Ink, Line and Surface.
		Brush Brush(string key) => (Brush)source.FindResource(key);

		versionLabel = UpdateFeed.DisplayVersion(version);
		// A window that has never been shown cannot become an Owner, so ownership is set only when
		// the source is visible.
		Owner = source.IsVisible ? source : null;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Title = "Actualización de la aplicación";
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		// The window appears without taking focus and stays above other windows.
		ShowActivated = false;
		ShowInTaskbar = false;
		Topmost = true;
		Width = Math.Min(410, SystemParameters.WorkArea.Width - 24);
		SizeToContent = SizeToContent.Height;
		FontFamily = source.FontFamily;
		accent = Brush("Accent");
		var symbol = Glyphs.Draw("download", accent, 35);
		symbol.RenderTransform = motion;
		iconFrame = new Border
		{
			Width = 68, Height = 68, CornerRadius = new CornerRadius(16),
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			Background = Brush("Selected"), Child = symbol
		};
		label = new TextBlock
		{
			Text = $"Descargando archivo · {versionLabel}",
			Foreground = Brush("Ink"), FontSize = 17, FontWeight = FontWeights.SemiBold,
			TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 16, 0, 12)
		};
		// Polite live-region updates let screen readers announce each label change without
		// interrupting other speech.
		AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite);
		progress = new ProgressBar
		{
			Height = 5, IsIndeterminate = true, Maximum = 100,
			Foreground = Brush("Accent"), Background = Brush("Line")
		};
		AutomationProperties.SetName(progress, "Progreso de actualización");
		var panel = new StackPanel();
		panel.Children.Add(iconFrame);
		panel.Children.Add(label);
		panel.Children.Add(progress);
		Content = new Border
		{
			Background = Brush("Surface"), BorderBrush = Brush("Line"), BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(14), Padding = new Thickness(28, 20, 28, 24), Child = panel
		};
		// The bobbing runs only when the system allows client-area animations. It moves between -4
		// and 5 units over 420 ms, reversing forever.
		if (SystemParameters.ClientAreaAnimation)
		{
			Loaded += (_, _) =>
			{
				var animation = new DoubleAnimation(-4, 5, TimeSpan.FromMilliseconds(420))
				{
					AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
					EasingFunction = new SineEase()
				};
				motion.BeginAnimation(TranslateTransform.YProperty, animation);
			};
		}
	}

	/// <summary>
	/// Actualiza el progreso de la descarga, salvo durante la instalación.
	/// </summary>
	internal void Percent(int? value)
	{
		if (installing) return;
		// A null value switches the bar to indeterminate and keeps the current label.
		progress.IsIndeterminate = value is null;
		if (value is not { } percent) return;
		progress.Value = percent;
		label.Text = $"Descargando archivo · {versionLabel} · {percent}%";
	}

	/// <summary>
	/// Cambia el indicador a la búsqueda remota del siguiente paquete.
	/// </summary>
	internal void Checking()
	{
		label.Text = "Buscando actualizaciones…";
		var symbol = Glyphs.Draw("refresh", accent, 35);
		symbol.RenderTransform = motion;
		iconFrame.Child = symbol;
	}

	/// <summary>
	/// Pone la ventana en modo de instalación.
	/// </summary>
	internal void Installing()
	{
		installing = true;
		var symbol = Glyphs.Draw("settings", accent, 35);
		symbol.RenderTransform = motion;
		iconFrame.Child = symbol;
		label.Text = "Instalando aplicación · " + versionLabel;
		progress.IsIndeterminate = true;
	}

	public void Dispose()
	{
		// Passing null removes the animation from the shared transform.
		motion.BeginAnimation(TranslateTransform.YProperty, null);
		if (IsVisible) Close();
	}
}
