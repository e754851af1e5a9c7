/*
 * Builds a borderless, topmost quick-access window in code. It lists entries as cards with row
 * action buttons, and adds a footer toolbar, a hidden-device button and a status line. Callers
 * fill it through SetItems or SetNotice and report progress with SetOperation. OpenAtPointer then
 * shows it near the pointer or a saved corner and keeps it clamped inside the screen's working
 * area as its height changes. The window closes on Escape or when it loses activation, unless a
 * context menu is open, a header drag is running or a close has already begun. One shared button
 * list drives focus restoring, Up/Down navigation and the first focus on open.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
namespace Puerto;

internal sealed class QuickPanel : Window {
  /// <summary>
  /// Called with flags 5 | 0x0010 (SWP_NOSIZE, SWP_NOZORDER, SWP_NOACTIVATE), so only the position
  /// changes and the zero size and insert-after arguments are ignored.
  /// </summary>
  [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);
  /// <summary>
  /// Gives the outer window rectangle in screen pixels, the same units as the anchor and the Forms
  /// screen areas.
  /// </summary>
  [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out WindowBounds bounds);
  private readonly StackPanel content = new();
  private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal };
  private readonly StackPanel headerActions = new() { Orientation = Orientation.Horizontal };
  private Brush foreground, muted, surface, border, accent, hover;
  /// <summary>
  /// Holds every button made by AddAction, plus the hidden-device button when shown, in creation
  /// order: toolbar buttons, then card row buttons, then the hidden button last.
  /// </summary>
  private readonly List<Button> buttons = new();
  private readonly Button hidden; private readonly TextBlock operation;
  private readonly bool compact, showCapacity; private readonly double deviceIconSize;
  private bool closing;
  /// <summary>
  /// Counts open context menus; while above zero, deactivation, card clicks, Escape and arrow keys
  /// are left to the menu.
  /// </summary>
  private int activeMenus;
  /// <summary>
  /// Top-left corner in screen pixels; null means place by the pointer. It comes from the saved
  /// value on open and is replaced after each header drag.
  /// </summary>
  private PanelPosition? anchor;
  /// <summary>
  /// True only while DragMove runs, so neither the Deactivated check nor AnchorToItem acts during a
  /// drag.
  /// </summary>
  private bool moving;
  /// <summary>
  /// Set by SetOperation with pending true; blocks card clicks and arrow navigation until cleared.
  /// </summary>
  private bool busy;
  public event Action<PanelPosition>? PositionSaved;
  public QuickPanel(bool dark, bool compact = false, bool showCapacity = true, Window? styleSource = null, string? accentColor = null, int iconSize = 0, bool blackLime = false) {
    foreground = Brush(dark ? "#EDF8FF" : "#172E3E"); this.compact = compact; this.showCapacity = showCapacity;
    // Maps iconSize 1 to 15, 2 to 27 and any other value to 19 device-independent units.
    deviceIconSize = iconSize switch { 1 => 15, 2 => 27, _ => 19 };
    muted = Brush(dark ? "#A7C0CE" : "#465F70"); surface = Brush(dark ? "#20333F" : "#FFFFFF"); border = Brush(dark ? "#38515E" : "#D0DFE7"); accent = Brush(dark ? "#7DE8D3" : "#087467"); hover = Brush(dark ? "#2B4450" : "#D4EBE8");
    // With a style source, ThemePalette brushes go into this window's resources and the source's
    // Button, ContextMenu, MenuItem and ScrollBar styles are copied. The built-in colours above
    // are then replaced by the keyed brushes read at the end of this block.
    if (styleSource is not null) {
      foreach (var (key, color) in ThemePalette.Create(dark, accentColor, blackLime)) Resources[key] = new SolidColorBrush(color);
      if (styleSource.TryFindResource(typeof(Button)) is Style buttonStyle) Resources[typeof(Button)] = buttonStyle;
      if (styleSource.TryFindResource(typeof(ContextMenu)) is Style contextMenuStyle) Resources[typeof(ContextMenu)] = contextMenuStyle;
      if (styleSource.TryFindResource(typeof(MenuItem)) is Style menuStyle) Resources[typeof(MenuItem)] = menuStyle;
      if (styleSource.TryFindResource(typeof(System.Windows.Controls.Primitives.ScrollBar)) is Style scrollBarStyle) Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = scrollBarStyle;
      foreground = (Brush)Resources["Ink"]; muted = (Brush)Resources["Muted"]; surface = (Brush)Resources["Surface"]; border = (Brush)Resources["Line"]; accent = (Brush)Resources["Accent"]; hover = (Brush)Resources["Hover"];
    }
    var canvas = styleSource is null ? Brush(dark ? "#13242F" : "#EBF3F7") : (Brush)Resources["Canvas"];
    // Height follows the content at a fixed width; OpenAtPointer later bounds it with MaxHeight.
    Foreground = foreground; FontFamily = new("Segoe UI"); Title = "USB Extracción segura · Acceso rápido"; Width = 356; SizeToContent = SizeToContent.Height;
    // A transparent background with AllowsTransparency makes the rounded Border set as Content the
    // visible shape.
    WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
    var layout = new DockPanel { Margin = new(9, 7, 9, 7) };
    var header = new DockPanel { Background = Brushes.Transparent, Margin = new(3, 0, 1, 4) };
    DockPanel.SetDock(headerActions, Dock.Right); header.Children.Add(headerActions);
    header.Children.Add(new TextBlock { Text = "USB Extracción segura", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
    header.ToolTip = "Arrastra la cabecera para mover el panel";
    // DragMove blocks until the button is released, and moving stays true for that span.
    // Afterwards the native rectangle gives the new corner in pixels. It is kept as anchor so
    // re-anchoring holds it, and it is sent to PositionSaved. DragMove throws
    // InvalidOperationException when the left button is not down; that case is ignored.
    header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState != MouseButtonState.Pressed) return; try { moving = true; DragMove(); if (GetWindowRect(new System.Windows.Interop.WindowInteropHelper(this).Handle, out var bounds)) { anchor = new(bounds.Left, bounds.Top); PositionSaved?.Invoke(anchor); } } catch (InvalidOperationException) { } finally { moving = false; } e.Handled = true; };
    DockPanel.SetDock(header, Dock.Top); layout.Children.Add(header);
    hidden = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 7, 5, 0), Padding = new(8, 3, 8, 3), Foreground = accent, Background = surface, BorderBrush = border };
    hidden.Click += (_, _) => OpenHidden?.Invoke();
    var footer = new DockPanel { Margin = new(0, 4, 0, 0) };
    // The hidden button is docked right before the toolbar is added, so the toolbar fills the rest
    // of the footer.
    DockPanel.SetDock(hidden, Dock.Right); footer.Children.Add(hidden); footer.Children.Add(actions);
    DockPanel.SetDock(footer, Dock.Bottom); layout.Children.Add(footer);
    operation = new TextBlock { Foreground = muted, Margin = new(2, 5, 2, 1), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    // Docked to the bottom after the footer, so the status line sits just above it. The polite
    // live setting lets screen readers announce new text. The ScrollViewer added next, as the last
    // child, fills the remaining space.
    AutomationProperties.SetLiveSetting(operation, AutomationLiveSetting.Polite); DockPanel.SetDock(operation, Dock.Bottom); layout.Children.Add(operation);
    layout.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    Content = new Border { Child = layout, Background = canvas, BorderBrush = border, BorderThickness = new(1), CornerRadius = new(9) };
    PreviewKeyDown += OnKey;
    // Deferred through the dispatcher so the check sees state set just after deactivation, such as
    // a menu that has opened or a drag that has started.
    Deactivated += (_, _) => Dispatcher.BeginInvoke(new Action(() => { if (IsVisible && !IsActive && !closing && !moving && activeMenus == 0) Close(); }));
  }
  private Action? OpenHidden { get; set; }
  /// <summary>
  /// Makes the panel a non-activating notice. It won't take focus when shown, the hidden-device
  /// button is collapsed and a close button goes in the header. The image is used when given;
  /// otherwise the glyph is drawn at 24 units.
  /// </summary>
  public void SetNotice(string title, string detail, string glyph, ImageSource? image) {
    Title = "USB Extracción segura · " + title; ShowActivated = false; hidden.Visibility = Visibility.Collapsed;
    AddAction(headerActions, new("Cerrar aviso", "stop", Close, false, false, false));
    var card = new DockPanel { Margin = new(3, 7, 3, 6) };
    FrameworkElement icon = image is null ? Glyphs.Draw(glyph, accent, 24) : new Image { Source = image, Width = 24, Height = 24 };
    icon.Margin = new(0, 0, 10, 0); DockPanel.SetDock(icon, Dock.Left); card.Children.Add(icon);
    var text = new StackPanel();
    text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
    text.Children.Add(new TextBlock { Text = detail, Foreground = muted, Margin = new(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
    card.Children.Add(text);
    AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
    content.Children.Add(card);
  }
  /// <summary>
  /// A null or empty message collapses the status line. While pending, cards, the footer toolbar
  /// and the hidden button are disabled, but header actions stay usable.
  /// </summary>
  public void SetOperation(string? message, bool pending = false) { busy = pending; operation.Text = message ?? ""; operation.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible; content.IsEnabled = actions.IsEnabled = hidden.IsEnabled = !pending; }
  /// <summary>
  /// Setting closing first keeps the deferred deactivation and menu-closed checks from calling
  /// Close again.
  /// </summary>
  protected override void OnClosing(System.ComponentModel.CancelEventArgs e) { closing = true; base.OnClosing(e); }
  /// <summary>
  /// Rebuilds every button and card from scratch. Sections without entries are skipped, and
  /// "Dispositivos" gets no heading. A hiddenCount of 1 gives the singular label, 3 gives "3
  /// dispositivos ocultos", and 0 hides the button.
  /// </summary>
  public void SetItems(QuickAction[] toolbar, QuickSection[] sections, int hiddenCount = 0, Action? openHidden = null) {
    // Captured before clearing removes the focused control; its automation name is the action
    // label, matched against the new buttons below.
    var previous = buttons.FirstOrDefault(button => button.IsKeyboardFocused);
    var previousLabel = previous is null ? "" : AutomationProperties.GetName(previous);
    buttons.Clear(); actions.Children.Clear(); headerActions.Children.Clear(); content.Children.Clear(); OpenHidden = openHidden;
    hidden.Content = hiddenCount == 1 ? "1 dispositivo oculto" : hiddenCount + " dispositivos ocultos"; hidden.Visibility = hiddenCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    foreach (var action in toolbar) AddAction(action.InHeader ? headerActions : actions, action);
    foreach (var section in sections.Where(section => section.Entries.Length > 0)) {
      if (section.Name != "Dispositivos") content.Children.Add(new TextBlock { Text = section.Name, FontWeight = FontWeights.SemiBold, Foreground = accent, Margin = new(2, 2, 2, 7) });
      foreach (var entry in section.Entries) content.Children.Add(Card(entry));
    }
    if (content.Children.Count == 0) content.Children.Add(new TextBlock { Text = "No hay dispositivos visibles ni unidades de red.", Margin = new(2, 8, 2, 9), Foreground = muted });
    // Appended last so Up/Down reaches it after every row button.
    if (hiddenCount > 0) buttons.Add(hidden);
    if (previous is null) return;
    // The panel is rebuilt; keep keyboard focus on the control that was active, when it still exists.
    var focus = buttons.FirstOrDefault(button => AutomationProperties.GetName(button) == previousLabel) ?? buttons.FirstOrDefault();
    // Falls back to the first button when the old label is gone, and does nothing when there are
    // no buttons.
    if (focus is null) return;
    focus.Focus();
  }
  private Border Card(QuickEntry entry) {
    // The first action flagged EntryAction becomes the card's click action; with none, the card
    // has no click handling.
    Border result = null!; QuickAction? primary = entry.Actions.FirstOrDefault(action => action.EntryAction);
    // With an icon, the symbol moves into a framed icon and Row gets an empty symbol, which
    // collapses its glyph column; physical entries also drop the detail line.
    var card = new StackPanel(); var hasIcon = entry.Physical || entry.CustomIcon is not null;
    var row = Row(hasIcon ? "" : entry.Symbol, entry.Name, entry.Physical ? "" : entry.Detail, entry.Actions);
    card.Children.Add(row);
    foreach (var volume in entry.Volumes) {
      // A lock prefix marks volumes with a non-empty Preferred value; the capacity detail appears
      // only with showCapacity.
      var volumeRow = Row("", (volume.Preferred.Length == 0 ? "" : "🔒 ") + volume.Label + (showCapacity ? "  ·  " + volume.Detail : ""), "", new[] { volume.Open, volume.Speed });
      volumeRow.ToolTip = volume.Preferred.Length == 0 ? volume.Label : volume.Label + " · " + volume.Preferred;
      // Used is clamped to 0–100 for the bar. The colour is red from 90, amber from 75 and accent
      // below, so 92 is red, 80 amber and 50 accent.
      var usage = new ProgressBar { Maximum = 100, Value = Math.Clamp(volume.Used, 0, 100), Height = 3, Width = 110, HorizontalAlignment = HorizontalAlignment.Left, Foreground = volume.Used >= 90 ? Brush("#D75D62") : volume.Used >= 75 ? Brush("#DE9A39") : accent, Background = border, BorderThickness = new(0), Margin = new(0, 2, 6, 0) };
      AutomationProperties.SetName(usage, "Espacio usado");
      // Children[1] is the text panel that Row puts in column 1, so the bar sits under the volume
      // label.
      if (showCapacity) ((StackPanel)volumeRow.Children[1]).Children.Add(usage);
      card.Children.Add(volumeRow);
    }
    FrameworkElement rowContent = card;
    if (hasIcon) {
      var layout = new DockPanel();
      // The frame is at least 35 units: icon sizes 15 and 19 give 35, while 27 gives 39.
      var iconFrame = new Border { Width = Math.Max(35, deviceIconSize + 12), Height = Math.Max(35, deviceIconSize + 12), VerticalAlignment = VerticalAlignment.Center, Background = surface, BorderBrush = border, BorderThickness = new(1), CornerRadius = new(7), Margin = new(1, 0, 7, 0) };
      iconFrame.Child = entry.CustomIcon is null ? Glyphs.Draw(entry.Symbol, accent, deviceIconSize + 2) : new Image { Source = entry.CustomIcon, Width = deviceIconSize + 2, Height = deviceIconSize + 2 };
      DockPanel.SetDock(iconFrame, Dock.Left); layout.Children.Add(iconFrame); layout.Children.Add(card); rowContent = layout;
    }
    result = new Border { Child = rowContent, Padding = compact ? new(3, 1, 3, 3) : new(3, 3, 3, 4), Background = Brushes.Transparent, BorderBrush = border, BorderThickness = new(0, 0, 0, 1), CornerRadius = new(6) };
    // Ignored while disabled, busy or a menu is open, so a click that only dismisses a menu or
    // lands mid-operation runs nothing.
    if (primary is not null) { result.Cursor = Cursors.Hand; result.ToolTip = primary.Label; result.MouseLeftButtonUp += (_, args) => { if (!result.IsEnabled || busy || activeMenus > 0) return; args.Handled = true; primary.Invoke(); }; }
    void Highlight() => result.Background = result.IsMouseOver || result.IsKeyboardFocusWithin ? hover : Brushes.Transparent;
    result.MouseEnter += (_, _) => Highlight(); result.MouseLeave += (_, _) => Highlight(); result.IsKeyboardFocusWithinChanged += (_, _) => Highlight();
    // Physical devices show their row actions only while a pointer or keyboard focus is on them.
    void RevealRowActions() {
      var opacity = result.IsMouseOver || result.IsKeyboardFocusWithin ? 1d : 0d;
      // Children[2] of each row Grid is its button panel. At opacity 0 the buttons keep their
      // place in layout and in buttons, so keyboard focus reaching one raises
      // IsKeyboardFocusWithin and reveals them.
      foreach (var row in card.Children.OfType<Grid>()) row.Children[2].Opacity = opacity;
    }
    // The initial call hides the actions until hover or focus.
    if (entry.Physical) { result.MouseEnter += (_, _) => RevealRowActions(); result.MouseLeave += (_, _) => RevealRowActions(); result.IsKeyboardFocusWithinChanged += (_, _) => RevealRowActions(); RevealRowActions(); }
    var menu = new ContextMenu();
    // The menu lives in its own popup tree, so the window's resources are merged in to give it the
    // copied styles and palette.
    menu.Resources.MergedDictionaries.Add(Resources);
    menu.Opened += (_, _) => activeMenus++;
    // The count never drops below zero. The deferred check then closes the panel if it went
    // inactive while the menu was open, since the Deactivated handler skipped closing then.
    menu.Closed += (_, _) => { activeMenus = Math.Max(0, activeMenus - 1); Dispatcher.BeginInvoke(CloseAfterInactiveMenu); };
    void CloseAfterInactiveMenu() { if (IsVisible && !IsActive && !closing && activeMenus == 0) Close(); }
    // Every action, including MenuOnly ones, appears here.
    foreach (var action in entry.Actions) { var item = new MenuItem { Header = action.Label, Tag = action.Symbol }; item.Click += (_, _) => action.Invoke(); menu.Items.Add(item); }
    if (menu.Items.Count > 0) result.ContextMenu = menu;
    return result;
  }
  private Grid Row(string symbol, string name, string detail, QuickAction[] items) {
    // Columns are glyph (36, or 0 when the symbol is empty), text (star) and buttons (auto).
    // Children go in as glyph 0, text 1, buttons 2, and Card indexes them that way.
    var row = new Grid(); row.ColumnDefinitions.Add(new() { Width = new(symbol.Length == 0 ? 0 : 36) }); row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    row.Children.Add(Glyphs.Draw(symbol, accent, deviceIconSize));
    var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    text.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = name });
    if (detail.Length > 0) text.Children.Add(new TextBlock { Text = detail, Foreground = muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = detail });
    Grid.SetColumn(text, 1); row.Children.Add(text);
    var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    // MenuOnly actions get no row button.
    Grid.SetColumn(buttons, 2); row.Children.Add(buttons); foreach (var action in items.Where(action => !action.MenuOnly)) AddAction(buttons, action); return row;
  }
  private void AddAction(StackPanel panel, QuickAction action) {
    var button = new Button { Content = Glyphs.Draw(action.Symbol, foreground, 14), ToolTip = action.Label, Width = compact ? 24 : 27, Height = compact ? 23 : 25, Foreground = foreground, Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Margin = new(2, 0, 0, 0), Padding = new(2) };
    // The label doubles as the automation name that SetItems uses to find the same button after a
    // rebuild.
    AutomationProperties.SetName(button, action.Label);
    button.Click += (_, _) => action.Invoke(); panel.Children.Add(button); buttons.Add(button);
  }
  private void OnKey(object sender, KeyEventArgs e) {
    // An open context menu handles Escape itself.
    if (e.Key == Key.Escape && activeMenus == 0) { e.Handled = true; Close(); return; }
    if (busy || activeMenus > 0 || e.Key is not (Key.Down or Key.Up) || buttons.Count == 0) return;
    var index = buttons.FindIndex(button => button.IsKeyboardFocused);
    // Wraps both ways: with 5 buttons and focus on 0, Up gives (0 - 1 + 5) % 5 = 4; from 4, Down
    // gives 0. With nothing focused, Up picks the last button and Down the first.
    var next = index < 0 ? (e.Key == Key.Up ? buttons.Count - 1 : 0) : (index + (e.Key == Key.Up ? -1 : 1) + buttons.Count) % buttons.Count;
    buttons[next].Focus(); buttons[next].BringIntoView(); e.Handled = true;
  }
  /// <summary>
  /// Matches the Win32 RECT layout of four ints: left, top, right, bottom.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WindowBounds { public int Left, Top, Right, Bottom; }
  public void OpenAtPointer(PanelPosition? saved = null, System.Drawing.Point? reference = null) {
    anchor = saved;
    var cursor = reference ?? Forms.Cursor.Position;
    // Uses the saved corner's screen when there is one, otherwise the pointer's; reference
    // replaces the live cursor position.
    var screen = Forms.Screen.FromPoint(anchor is null ? cursor : new(anchor.X, anchor.Y));
    var work = screen.WorkingArea;
    // Shown at opacity 0 so the interim placement below is not seen.
    Opacity = 0;
    Show();
    var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
    // Puts the window on the chosen screen's working area before its DPI is read and its size
    // limits are set.
    SetWindowPos(handle, 0, work.Left + 8, work.Top + 8, 0, 0, 5 | 0x0010);
    var dpi = VisualTreeHelper.GetDpi(this);
    // Converts working-area pixels to device-independent units. For example, 1080 px at 150% gives
    // 720 - 20 = 700, capped at 660.
    MaxHeight = Math.Min(660, work.Height / dpi.DpiScaleY - 20d);
    // Narrow screens shrink the width below 356. UpdateLayout makes the native bounds reflect the
    // new size before the first anchoring.
    Width = Math.Min(356, work.Width / dpi.DpiScaleX - 20d); UpdateLayout();
    // Re-anchors after each size change at Render priority, once layout has settled, so new cards
    // keep the panel in place.
    SizeChanged += (_, _) => Dispatcher.BeginInvoke(AnchorToItem, System.Windows.Threading.DispatcherPriority.Render);
    AnchorToItem();
    void AnchorToItem() {
      if (closing || moving || !GetWindowRect(handle, out var bounds)) return;
      // The screen is found again from the anchor, because a drag can move the panel to another
      // monitor.
      var targetScreen = anchor is null ? screen : Forms.Screen.FromPoint(new(anchor.X, anchor.Y));
      var target = targetScreen.WorkingArea;
      var nativeWidth = bounds.Right - bounds.Left; var nativeHeight = bounds.Bottom - bounds.Top;
      // X is the anchor or is centred on the pointer, then kept 8 px inside the area. With 0–1920,
      // width 534 and cursor 1800, 1533 clamps to 1378. Max keeps the lower bound when the panel
      // is wider than the area.
      var x = Math.Clamp(anchor?.X ?? cursor.X - nativeWidth / 2, target.Left + 8, Math.Max(target.Left + 8, target.Right - nativeWidth - 8));
      // Without an anchor, the panel goes to the top when the working area starts below the screen
      // top, and to the bottom otherwise. For example, bottom 1040 and height 600 give 432.
      var requestedY = anchor?.Y ?? (targetScreen.Bounds.Top < target.Top ? target.Top + 8 : target.Bottom - nativeHeight - 8);
      var y = Math.Clamp(requestedY, target.Top + 8, Math.Max(target.Top + 8, target.Bottom - nativeHeight - 8));
      SetWindowPos(handle, 0, x, y, 0, 0, 5 | 0x0010);
    }
    // Non-activating panels fade in over 150 ms when system client-area animation is on; otherwise
    // they appear at once, in both cases without taking focus.
    if (!ShowActivated) {
      if (SystemParameters.ClientAreaAnimation) { BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))); return; }
      Opacity = 1; return;
    }
    Opacity = 1;
    // Activated panels focus the first button so keyboard use starts at once.
    Activate(); buttons.FirstOrDefault()?.Focus();
  }
  /// <summary>
  /// Parses a hex colour string into a solid brush.
  /// </summary>
  private static System.Windows.Media.SolidColorBrush Brush(string hex) => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
}
