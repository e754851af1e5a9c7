/*
 * Shows a small borderless, always-on-top overlay while a device is being extracted or
 * reconnected: a drawing that slides between two shapes, and a caption naming the device and its
 * volumes. A caller wraps the work in While, which shows the window and keeps it up for at least
 * 620 ms. Afterwards ShowEjectedAsync swaps in the done message and closes after a second, or
 * Dispose stops the animation and closes at once. The shared TranslateTransform links the sliding
 * shape to the animation that these methods start and stop.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Puerto;

internal sealed class DeviceOperationWindow : Window, IDisposable
{
    readonly TranslateTransform motion = new();
    readonly DoubleAnimationUsingKeyFrames movement = new() { RepeatBehavior = RepeatBehavior.Forever };
    readonly TextBlock label;
    internal DeviceOperationWindow(Window source, Device device, string displayName, bool reconnect)
    {
        Style = null;
        // Owner is set only for a visible source, because WPF refuses an owner window that has
        // never been shown; without an owner, CenterOwner has nothing to center on.
        Owner = source.IsVisible ? source : null;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        // The overlay appears without taking focus from the source window.
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        // Width is capped at 440 but leaves 12 px on each side on narrow work areas; the height
        // follows the content.
        Width = Math.Min(440, SystemParameters.WorkArea.Width - 24);
        SizeToContent = SizeToContent.Height;
        FontFamily = source.FontFamily;
        Title = reconnect ? "Reconectando" : "Extrayendo";
        // Brushes come from the source window's resources so the overlay follows its theme; a
        // missing key makes FindResource throw.
        Brush Theme(string resource) => (Brush)source.FindResource(resource);
        var accent = Theme("Accent"); var ink = Theme("Ink");
        var canvas = new Canvas { Width = 132, Height = 76, HorizontalAlignment = HorizontalAlignment.Center };
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M102 15 H123 Q129 15 129 22 V54 Q129 61 123 61 H102 Q94 61 94 54 V22 Q94 15 102 15 Z M94 28 H105 V48 H94"),
            Stroke = Theme("Muted"), StrokeThickness = 2, Fill = Theme("Canvas"), StrokeLineJoin = PenLineJoin.Round
        });
        // This second shape carries the shared motion transform, so it is the part that slides
        // horizontally.
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M16 24 H55 Q61 24 61 30 V46 Q61 52 55 52 H16 Q10 52 10 46 V30 Q10 24 16 24 Z M61 31 H78 V45 H61 M22 38 H44 M67 35 H72 M67 41 H72"),
            Stroke = accent, StrokeThickness = 2.5, Fill = Theme("Selected"), StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, RenderTransform = motion
        });
        // The arrow under the drawing points right for reconnect and left for extract, matching
        // the direction of the slide.
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse(reconnect ? "M47 64 H79 M74 59 L79 64 74 69" : "M79 64 H47 M52 59 L47 64 52 69"),
            Stroke = accent, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        // A volume whose root is a drive letter is shown by its first two characters, e.g. "E:"
        // from "E:\"; other volumes use their name. Blank entries are dropped and case-insensitive
        // duplicates collapse to one.
        var names = device.Volumes.Select(volume => VolumeInventory.IsLetter(volume.Root) ? volume.Root[..2] : volume.Name)
            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // With no usable names the caption is just the title and displayName, e.g. "Extrayendo
        // USB"; otherwise it reads "Extrayendo USB (E:, F:)".
        var deviceText = names.Length == 0 ? displayName : $"{displayName} ({string.Join(", ", names)})";
        label = new TextBlock
        {
            Text = $"{Title} {deviceText}", Foreground = ink, FontSize = 16, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 0)
        };
        // Screen readers get the same text as the visible caption.
        AutomationProperties.SetName(this, label.Text);
        var stack = new StackPanel();
        stack.Children.Add(canvas);
        stack.Children.Add(label);
        Content = new Border
        {
            Background = Theme("Surface"), BorderBrush = Theme("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24, 17, 24, 22), Child = stack
        };
        // Reconnect slides from 0 to 17, and extract slides from 17 to 0.
        var first = reconnect ? 0 : 17;
        var end = reconnect ? 17 : 0;
        // Setting the base value to the end position first means the drawing rests in its final
        // pose when client-area animation is off and the constructor returns early. It is also
        // where the drawing lands once the animation is removed.
        motion.X = end;
        if (!SystemParameters.ClientAreaAnimation) return;
        // Each cycle jumps to the start, eases to the end over 520 ms, then holds until 900 ms
        // before repeating forever.
        movement.KeyFrames.Add(new DiscreteDoubleKeyFrame(first, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        movement.KeyFrames.Add(new EasingDoubleKeyFrame(end, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)), new CubicEase { EasingMode = EasingMode.EaseInOut }));
        movement.KeyFrames.Add(new DiscreteDoubleKeyFrame(end, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
        // Starting on Loaded ties the animation to the window actually appearing.
        Loaded += (_, _) => motion.BeginAnimation(TranslateTransform.XProperty, movement);
    }
    /// <summary>
    /// Removing the animation returns the drawing to its resting end position. The caption and
    /// accessible name then change to the done message, and the window closes after one second.
    /// </summary>
    internal async Task ShowEjectedAsync()
    {
        motion.BeginAnimation(TranslateTransform.XProperty, null);
        Title = label.Text = "Ya puedes desconectar la unidad";
        AutomationProperties.SetName(this, label.Text);
        await Task.Delay(TimeSpan.FromSeconds(1));
        // The visibility check skips Close when Dispose or the user has already closed the window.
        await Dispatcher.InvokeAsync(() => { if (IsVisible) Close(); });
    }
    /// <summary>
    /// Shows the window, starts the operation, and waits for both the operation and a 620 ms delay,
    /// so the overlay never flashes for less time. A faulted operation rethrows from WhenAll;
    /// otherwise its result is returned. The window stays open in both cases.
    /// </summary>
    internal async Task<T> While<T>(Func<Task<T>> operation)
    {
        Show();
        var pending = operation();
        await Task.WhenAll(pending, Task.Delay(620));
        return await pending;
    }
    public void Dispose()
    {
        // Clears the animation before closing; after the window has already closed, only the
        // animation is cleared.
        motion.BeginAnimation(TranslateTransform.XProperty, null);
        if (IsVisible) Close();
    }
}
