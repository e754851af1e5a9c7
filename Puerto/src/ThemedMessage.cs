/*
 * Shows a modal message styled like the owner window and returns a MessageBoxResult, standing in
 * for the system message box. The dialog copies the owner's button and scrollbar styles and its
 * colour brushes so it looks the same. It then builds a borderless rounded card containing a
 * draggable header, a scrolling message and a button row. After the dialog closes, the
 * DialogResult is mapped back to OK, Yes or No.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace Puerto;

internal static class ThemedMessage
{
    /// <summary>
    /// Only MessageBoxButton.YesNo produces two buttons; every other value, including OKCancel,
    /// behaves like OK.
    /// </summary>
    internal static MessageBoxResult Show(Window owner,
        string message,
        string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.Information,
        MessageBoxResult defaultResult = MessageBoxResult.OK,
        string yesLabel = "_Sí",
        string noLabel = "_No")
    {
        var dialog = new Window
        {
            Title = title,
            Width = 470,
            MaxHeight = SystemParameters.WorkArea.Height - 24,
            Owner = owner.IsVisible ? owner : null,
            Topmost = !owner.IsVisible || owner.Topmost,
            WindowStartupLocation = owner.IsVisible ?
                WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Foreground = Resource("Ink", Brushes.White),
            FontFamily = owner.FontFamily,
            FontSize = 13,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.Height,
            ShowInTaskbar = false
        };
        // Copied onto the dialog so its buttons, scrollbars and brush lookups resolve to the same
        // styles and tokens that the owner finds; keys the owner lacks are simply skipped.
        if (owner.TryFindResource(typeof(Button)) is Style buttonStyle)
            dialog.Resources[typeof(Button)] = buttonStyle;
        if (owner.TryFindResource(typeof(ScrollBar)) is Style scrollBarStyle)
            dialog.Resources[typeof(ScrollBar)] = scrollBarStyle;
        foreach (var key in new[]
                 { "Surface", "Line", "Ink", "Hover", "Selected", "Accent", "Muted" })
        {
            if (owner.TryFindResource(key) is { } token)
                dialog.Resources[key] = token;
        }
        var accent = Resource("Accent", Brushes.MediumTurquoise);
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 13) };
        // MessageBoxImage.Warning draws the "bell" glyph, and every other image value draws
        // "info".
        var glyph = Glyphs.Draw(image == MessageBoxImage.Warning ? "bell" : "info", accent,
            20);
        glyph.Margin = new Thickness(0, 0, 9, 0);
        DockPanel.SetDock(glyph, Dock.Left);
        header.Children.Add(glyph);
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap
        });
        header.MouseLeftButtonDown += (_, _) => dialog.DragMove();
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 15, 0, 0)
        };
        var confirmation = buttons == MessageBoxButton.YesNo;
        var primary = new Button
        {
            Content = confirmation ? yesLabel : "_Aceptar",
            MinWidth = 84,
            IsDefault = !confirmation || defaultResult == MessageBoxResult.Yes,
            BorderBrush = accent
        };
        // Only this button sets DialogResult to true; Escape or the Cancel button leaves it false,
        // which later maps to No.
        primary.Click += (_, _) => dialog.DialogResult = true;
        buttonRow.Children.Add(primary);
        var decline = new Button
        {
            Content = noLabel,
            MinWidth = 84,
            IsCancel = true,
            IsDefault = defaultResult == MessageBoxResult.No
        };
        // Without a No button, the lone button also takes Escape, so Escape and Enter both dismiss
        // the dialog.
        if (confirmation)
            buttonRow.Children.Add(decline);
        else
            primary.IsCancel = true;
        var layout = new DockPanel();
        dialog.Loaded += (_, _) =>
        {
            // Focus follows the requested default, so a Yes/No dialog defaulting to anything other
            // than Yes starts on No.
            if (confirmation && defaultResult != MessageBoxResult.Yes)
                decline.Focus();
            else
                primary.Focus();
            // The 130 ms fade-in runs only when the system's client-area animation setting is on.
            if (SystemParameters.ClientAreaAnimation)
                layout.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation
                    .DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130)));
        };
        // Header and buttons are docked first so the ScrollViewer, added last, fills the remaining
        // height. Because MaxHeight caps the window at the work area minus 24, long messages
        // scroll instead of overflowing.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(buttonRow, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(buttonRow);
        layout.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            }
        });
        dialog.Content = new Border
        {
            Background = Resource("Surface", Brushes.DarkSlateGray),
            BorderBrush = Resource("Line", Brushes.Gray),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(19, 16, 13, 10),
            Child = layout
        };
        var answer = dialog.ShowDialog() == true;
        // In OK mode the result is always OK, however the dialog was closed.
        if (!confirmation)
            return MessageBoxResult.OK;
        return answer ? MessageBoxResult.Yes : MessageBoxResult.No;

        // Falls back when the owner has no resource under the key or the resource is not a Brush.
        Brush Resource(string key, Brush fallback) =>
            owner.TryFindResource(key) as Brush ?? fallback;
    }
}
