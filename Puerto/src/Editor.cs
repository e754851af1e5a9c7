using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace Puerto;
/// <summary>
/// The shell's own window for editing fields, used for properties dialogs and diagnostics.
/// It draws its own chrome: a title bar with a close button and a footer of buttons. In a
/// retry-only window, Escape is handled in the preview stage and closes the window.
/// </summary>
public sealed class Editor : Window
{
    // Rebinding the name in Section makes fields and actions added afterwards land in the
    // current section.
    StackPanel fields;
    /// <summary>
    /// Set only when the editor is built with sections. Section relies on it and cannot be used in
    /// a flat editor.
    /// </summary>
    readonly TabControl? tabs;
    readonly StackPanel footer;
    readonly bool retryOnly;
    /// <summary>
    /// The row that grouped actions join. When it is null, the next grouped action starts a new row
    /// below the fields added so far.
    /// </summary>
    WrapPanel? actionRow;
    /// <summary>
    /// Counts fields across the whole window, across sections too, so each label gets the next
    /// number as its access key.
    /// </summary>
    int mnemonic;
    /// <summary>
    /// An async commit that the accept button runs instead of closing at once. When it is unset, the
    /// accept button closes the window with a positive result. While the commit runs, the form is
    /// disabled and the window refuses to close. If it succeeds, the window closes with a positive
    /// result. If it throws, the window stays open with its fields enabled, and the message appears
    /// in a themed dialog.
    /// </summary>
    internal Func<Task>? SaveChanges { get; set; }

    /// <summary>With sections, the window is a tabbed set of chapters instead of one long field
    /// list, and the footer buttons stay fixed below the chapters. Without sections, all fields
    /// share one scrolling form.</summary>
    public Editor(Window owner, string title, bool sections = false, bool dark = false, string accept = "_Guardar", bool diagnostic = false, Func<Task>? retry = null)
    {
        fields = new() { Margin = new Thickness(18) };
        // A hidden owner cannot hold the dialog, so it then opens centered on the screen.
        Owner = owner.IsVisible ? owner : null;
        Title = title;
        WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Width = sections || diagnostic ? 720 : 510;
        // Leaves 24 pixels of the work area free, so a tall form scrolls instead of running past
        // the screen.
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        // The tabbed editor has a fixed height of 560, clamped to the work area; the flat
        // editors size to their content.
        SizeToContent = sections ? SizeToContent.Manual : SizeToContent.Height;
        if (sections)
        {
            // For example, on a work area 500 high, MaxHeight is 476, so the height becomes 476
            // instead of 560.
            Height = Math.Min(560, MaxHeight);
        }
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        FontSize = diagnostic ? 13 : 14;
        // Custom chrome in place of the system frame. The shell's theme brushes are copied
        // under the same keys, so the window's controls resolve them from its own dictionary.
        string[] roots = ["Canvas", "Surface", "Ink", "Line", "Accent", "Muted", "Hover", "Selected"];
        foreach (string key in roots)
        {
            // A key the owner does not define is left out.
            if (owner.TryFindResource(key) is { } value) Resources[key] = value;
        }
        // The shell's implicit control styles are copied as well, so buttons, boxes, lists,
        // scroll bars and tabs look the same here.
        if (owner.TryFindResource(typeof(Button)) is Style buttonStyle) Resources[typeof(Button)] = buttonStyle;
        if (owner.TryFindResource(typeof(TextBox)) is Style textStyle) Resources[typeof(TextBox)] = textStyle;
        if (owner.TryFindResource(typeof(ComboBox)) is Style comboStyle) Resources[typeof(ComboBox)] = comboStyle;
        if (owner.TryFindResource(typeof(ComboBoxItem)) is Style comboItemStyle) Resources[typeof(ComboBoxItem)] = comboItemStyle;
        if (owner.TryFindResource(typeof(System.Windows.Controls.Primitives.ScrollBar)) is Style scrollStyle) Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = scrollStyle;
        if (owner.TryFindResource(typeof(TabItem)) is Style tabStyle) Resources[typeof(TabItem)] = tabStyle;
        // The window paints its client area with Canvas and writes with Ink.
        if (TryFindResource("Canvas") is Brush canvasBrush) Background = canvasBrush;
        if (TryFindResource("Ink") is Brush inkBrush) Foreground = inkBrush;
        // Controls that read the system text brushes get Ink as well.
        Resources[System.Windows.SystemColors.ControlTextBrushKey] = Foreground;
        Resources[System.Windows.SystemColors.WindowTextBrushKey] = Foreground;
        var layout = new DockPanel();
        var bar = new DockPanel { Background = (Brush)Resources["Surface"]!, Margin = new Thickness(1) };
        bar.LastChildFill = true;
        var close = new Button
        {
            // The close button shows the stop glyph in the window's text colour.
            Content = Glyphs.Draw("stop", Foreground!, 15),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(4, 3, 5, 3),
            ToolTip = "Cerrar"
        };
        // The glyph carries no text, so the button's accessible name is set explicitly.
        AutomationProperties.SetName(close, "Cerrar");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        // The title sits inside the bar with its own margin.
        var titleLabel = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(15, 8, 6, 8),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The title is where the window is dragged from.
        titleLabel.MouseLeftButtonDown += (_, _) => DragMove();
        bar.Children.Add(titleLabel);
        DockPanel.SetDock(bar, Dock.Top);
        layout.Children.Add(bar);
        // The footer holds the accept button and, unless the window is retry-only, a cancel
        // button. Footer actions are inserted before the last of them.
        footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = diagnostic ? new Thickness(12, 0, 12, 10) : new Thickness(18, 0, 18, 18) };
        var acceptButton = new Button { Content = accept, IsDefault = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        if (diagnostic) acceptButton.MinHeight = 32;
        // A retry-only window has no cancel button. Its accept button runs the retry, and
        // Escape closes the window.
        retryOnly = retry != null;
        // Shared by the Closing handler and the accept button. It is true only while a commit is
        // being awaited.
        bool committing = false;
        // Refuses every close request, whatever its source, while a commit is awaited.
        Closing += (_, args) => { if (committing) args.Cancel = true; };
        // A form without a commit answers its accept button with DialogResult directly. A form
        // that sets SaveChanges runs the commit while the form is disabled, and the window
        // closes with DialogResult only once it lands. A failed save keeps the window open with
        // the message visible.
        acceptButton.Click += async (_, _) =>
        {
            // A retry never closes the window, and it skips SaveChanges and the disabled state.
            if (retry != null) { await retry(); return; }
            var save = SaveChanges;
            if (save == null) { DialogResult = true; return; }
            // A second press that arrives before the first commit finishes is ignored.
            if (committing) return;
            committing = true;
            // Disabling the whole layout also disables the close button in the title bar.
            layout.IsEnabled = false;
            // The flag is cleared before DialogResult is set, because setting DialogResult closes
            // the window and the Closing handler would otherwise cancel that close.
            try { await save(); committing = false; DialogResult = true; }
            catch (Exception error)
            {
                // The form is enabled again before the message is shown, so it is usable once the
                // message is dismissed.
                layout.IsEnabled = true;
                ThemedMessage.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, "_Sí", "_No");
            }
            finally { committing = false; layout.IsEnabled = true; }
        };
        footer.Children.Add(acceptButton);
        if (!retryOnly)
        {
            // Added after the accept button, so it is the last footer child and footer actions are
            // inserted before it.
            footer.Children.Add(new Button { Content = "_Cancelar", IsCancel = true, Padding = new Thickness(12, 5, 12, 5), MinHeight = diagnostic ? 32 : 0, Margin = new Thickness(0) });
        }
        else
        {
            // The preview stage catches Escape before any control sees it, since no cancel button
            // is there to answer it.
            PreviewKeyDown += (_, args) => { if (args.Key != Key.Escape) return; args.Handled = true; Close(); };
        }
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        if (sections)
        {
            tabs = new TabControl { Margin = new Thickness(14, 14, 14, 10) };
            layout.Children.Add(tabs);
            if (dark)
            {
                // On a dark theme, the tab control would otherwise fall back to the system's
                // light window colours. Those keys therefore get the shell's text and surface
                // brushes.
                Resources[System.Windows.SystemColors.ControlTextBrushKey] = Foreground;
                Resources[System.Windows.SystemColors.WindowTextBrushKey] = Foreground;
                Resources[System.Windows.SystemColors.WindowBrushKey] = owner.Resources["Surface"];
                tabs.Background = (Brush)owner.Resources["Surface"]!;
            }
        }
        else
        {
            // Only the flat editor shows this first field panel. In the tabbed editor, fields
            // become visible only after Section has replaced the panel.
            layout.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        // The window itself is transparent; a rounded border with the canvas background draws
        // the surface.
        var surface = Background;
        Background = System.Windows.Media.Brushes.Transparent;
        Content = new Border { Background = surface, BorderBrush = (Brush)Resources["Line"]!, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = layout };
    }
    /// <summary>
    /// Starts a chapter tab in the tabbed editor. The fields and actions added afterwards land
    /// in it until the next call.
    /// </summary>
    public void Section(string title)
    {
        // The previous panel stays in its own tab; only later additions come here.
        fields = new() { Margin = new Thickness(16, 8, 16, 12) };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        // Each chapter's header shows its glyph in the accent colour beside the title.
        string glyph = title switch
        {
            "Información" => "info",
            "Gestión" => "settings",
            "Autoejecución" => "play",
            "Volúmenes" => "disk",
            "Cifrado" => "lock",
            _ => "info"
        };
        // Falls back to teal when the theme has no Accent brush.
        var icon = Glyphs.Draw(glyph, TryFindResource("Accent") as Brush ?? System.Windows.Media.Brushes.Teal, 15);
        icon.Margin = new Thickness(0, 0, 7, 0);
        header.Children.Add(icon);
        header.Children.Add(new TextBlock { Text = title });
        // With no header template, the glyph panel is shown as built.
        var item = new TabItem { Header = header, HeaderTemplate = null, Content = new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Padding = new Thickness(11, 7, 11, 7) };
        // The header is a panel, so the tab's accessible name is set to the title.
        AutomationProperties.SetName(item, title);
        tabs!.Items.Add(item);
        // Selects the first chapter when it is added; later chapters leave the selection alone.
        if (tabs.SelectedIndex < 0) tabs.SelectedIndex = 0;
    }
    public TextBlock Note(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        fields.Children.Add(block);
        return block;
    }
    /// <summary>The diagnostic's heading: a disk glyph beside the device name, with the
    /// message below it.</summary>
    public void DiagnosticHeading(string device, string message)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var icon = Glyphs.Draw("disk", TryFindResource("Accent") as Brush ?? System.Windows.Media.Brushes.Teal, 30);
        icon.Margin = new Thickness(0, 0, 13, 0);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = device, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        row.Children.Add(text);
        fields.Children.Add(row);
    }
    /// <summary>
    /// A button that runs an async action. It goes into the footer, into the current grouped
    /// row, or on its own line among the fields. While the action runs, the button is disabled,
    /// and a failure is shown in a themed dialog. In a retry-only window, the action runs as is.
    /// </summary>
    public Button Action(string label, Func<Task> action, bool enabled = true, bool inFooter = false, bool grouped = false)
    {
        var button = new Button { Content = label, IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 5, 0, 0) };
        button.Click += async (_, _) =>
        {
            if (retryOnly) { await action(); return; }
            // Disabling the button keeps a second click from starting the action again while it
            // runs.
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception error)
            {
                ThemedMessage.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, "_Sí", "_No");
            }
            finally { button.IsEnabled = true; }
        };
        if (inFooter)
        {
            button.Margin = new Thickness(0, 0, 6, 0);
            button.MinHeight = 32;
            // Inserts before the last footer button. For example, [Guardar, Cancelar] becomes
            // [Guardar, new, Cancelar], and in a retry-only window [accept] becomes [new, accept].
            footer.Children.Insert(footer.Children.Count - 1, button);
        }
        else if (grouped)
        {
            // The row is created at the current end of the fields, so it follows whatever was
            // added before the first grouped action.
            if (actionRow == null)
            {
                actionRow = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
                fields.Children.Add(actionRow);
            }
            button.Margin = new Thickness(0, 0, 6, 6);
            button.MinHeight = 32;
            actionRow.Children.Add(button);
        }
        else
        {
            fields.Children.Add(button);
        }
        return button;
    }
    /// <summary>Makes the next grouped action start a new row.</summary>
    public void NextActionRow() => actionRow = null;
    /// <summary>Adds a labelled field; the label's mnemonic focuses it.</summary>
    T Field<T>(string label, T control) where T : Control
    {
        mnemonic++;
        // With mnemonic 3 and label Nombre, the content is "_3   Nombre", and Alt+3 moves focus to
        // the control through Target.
        fields.Children.Add(new Label { Content = $"_{mnemonic}   {label}", Target = control, Padding = new Thickness(0, 7, 0, 3), Foreground = Foreground });
        // The label is not picked up as the control's name automatically, so it is set
        // explicitly.
        AutomationProperties.SetName(control, label);
        // Replaces any padding the caller set on the control.
        control.Padding = new Thickness(7, 4, 7, 4);
        fields.Children.Add(control);
        return control;
    }
    public TextBox Text(string label, string value = "") => Field(label, new TextBox { Text = value });
    public PasswordBox Password(string label) => Field(label, new PasswordBox());
    public void Add(string label, Control field) => Field(label, field);
    public CheckBox Check(string label, bool value)
    {
        var check = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 9, 0, 0) };
        fields.Children.Add(check);
        return check;
    }
}
