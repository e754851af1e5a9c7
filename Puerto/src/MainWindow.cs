/*
 * Handles the main window's appearance and preference actions. It colours the title bar through
 * DWM and builds the accent swatch buttons. It gives the device, volume, profile and mapping lists
 * right-click menus that forward to the window's existing action buttons. It also exports and
 * imports theme files, resets the quick panel position, opens the taskbar settings and manages
 * preferred drive letters. Work that changes preferences goes through Run, saves with LocalStore
 * and then refreshes the affected UI.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;

namespace Puerto;

public partial class MainWindow : Window
{
    private QuickPanel? deviceNotice;
    private System.Drawing.Point? quickPanelReference;
    private int deviceNoticeVersion;
    private bool quickBusy;
    private const string UpdateNotice = "Actualización disponible";
    private UpdateRelease? availableUpdate;
    private Version? notifiedVersion;
    private string? downloadedInstaller;
    private bool updateBusy;
    private readonly TrayBadges trayBadges;
    private QuickPanel? quickPanel;
    private HwndSource? source;
    private nint diskNotification;
    private System.Threading.CancellationTokenSource? speedTest;
    private bool ready;
    private bool exiting;
    private nint usbNotification;

    /// <summary>
    /// The value is passed with `in` so DWM receives a pointer to it, along with its size in bytes.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, uint attribute, in uint value, uint size);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint RegisterDeviceNotification(nint recipient, ref DeviceBroadcastInterface filter, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterDeviceNotification(nint handle);

    private void ApplyTitleColors()
    {
        // DWM caption and text colours only exist from Windows 11 build 22000; older systems keep
        // the default title bar.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return;
        }

        IntPtr window = new WindowInteropHelper(this).Handle;
        // The handle is zero until the window has been created, so calling this too early does
        // nothing.
        if (window == IntPtr.Zero)
        {
            return;
        }

        // In high contrast, 0xFFFFFFFF is the DWM default value, which leaves the system colours
        // in place. Otherwise the Surface and Ink brushes from the window resources give the
        // caption background (attribute 35) and caption text (attribute 36).
        uint surface = SystemParameters.HighContrast ? 0xFFFFFFFFu : ColorRef(((SolidColorBrush)Resources["Surface"]).Color);
        uint ink = SystemParameters.HighContrast ? 0xFFFFFFFFu : ColorRef(((SolidColorBrush)Resources["Ink"]).Color);
        DwmSetWindowAttribute(window, 35, in surface, sizeof(uint));
        DwmSetWindowAttribute(window, 36, in ink, sizeof(uint));
    }

    /// <summary>
    /// Packs a colour into Win32 COLORREF order, 0x00BBGGRR, and ignores alpha. For example,
    /// #0B856F gives R=0x0B, G=0x85 and B=0x6F, so the result is 0x006F850B.
    /// </summary>
    private static uint ColorRef(Color color) => color.R | ((uint)color.G << 8) | ((uint)color.B << 16);

    private void InitAppearance()
    {
        (string Name, string Hex)[] palette =
        [
            ("Jade", "#0B856F"), ("Azul", "#356AE6"), ("Violeta", "#8254C8"), ("Cobre", "#B86A38"), ("Frambuesa", "#C04F71")
        ];
        // Each swatch only writes its hex value into AccentHex, and that text change drives the
        // preview.
        foreach ((string Name, string Hex) swatch in palette)
        {
            StackPanel content = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0) };
            content.Children.Add(new Ellipse { Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0), Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(swatch.Hex)) });
            content.Children.Add(new TextBlock { Text = swatch.Name });
            Button button = new() { Content = content, MinWidth = 82, Padding = new Thickness(10, 6, 10, 6) };
            AutomationProperties.SetName(button, swatch.Name);
            button.Click += (_, _) => AccentHex.Text = swatch.Hex;
            Swatches.Children.Add(button);
        }
        AddContext(Devices, () =>
        {
            // The ! is safe here because AddContext cancels the menu before calling this when the
            // list has no selection.
            Device device = SelectedDevice!;
            DevicePreferences preference = model.For(device);
            // The entries are rebuilt on every opening, so enabled states and the hide/show label
            // match the current device. The tray visibility toggle is disabled for inventory-only
            // devices.
            return new object[]
            {
                ActionItem(EjectButton), ActionItem(DisableDevice), ActionItem(OpenVolume), new Separator(),
                ActionItem(DeviceSettings), ActionItem(Technical), ActionItem(Portable), ActionItem(Letter),
                ActionItem(Preferred), ActionItem(Folder), ActionItem(Speed),
                Item(preference.Hidden ? "Mostrar en el acceso rápido" : "Ocultar del acceso rápido", "view", (_, _) => ChangeTrayVisibility(device), !device.InventoryOnly)
            };
        });
        AddContext(Volumes, () => new object[]
        {
            ActionItem(OpenVolume), ActionItem(Letter), ActionItem(Preferred), ActionItem(Folder), new Separator(), ActionItem(Speed)
        });
        AddContext(Profiles, () => new object[] { ActionItem(ConnectProfile), ActionItem(EditProfile), new Separator(), ActionItem(ForgetPassword), ActionItem(RemoveProfile) });
        AddContext(Mappings, () => new object[] { ActionItem(OpenMapping), ActionItem(ReconnectMapping), ActionItem(DisconnectMapping), new Separator(), ActionItem(EditMapping), ActionItem(RemoveMapping) });
    }

    /// <summary>
    /// Attaches one reusable context menu to a list and fills it from `entries` each time it opens.
    /// </summary>
    private void AddContext(ListBox list, Func<object[]> entries)
    {
        ContextMenu menu = new();
        // Merging the window resources gives the menu the same styles as the window, because a
        // ContextMenu is not in the window's visual tree.
        menu.Resources.MergedDictionaries.Add(Resources);
        list.ContextMenu = menu;
        list.ContextMenuOpening += (_, e) =>
        {
            // CursorLeft is -1 when the menu is opened from the keyboard. In that case the current
            // selection is used, and there is no hit test.
            if (e.CursorLeft >= 0)
            {
                DependencyObject? source = list.InputHitTest(Mouse.GetPosition(list)) as DependencyObject;
                ListBoxItem? row = source is null ? null : ItemsControl.ContainerFromElement(list, source) as ListBoxItem;
                // A right-click on empty space outside any row opens no menu.
                if (row is null)
                {
                    e.Handled = true;
                    return;
                }

                // The row is selected before the entries are built, so the action buttons and
                // SelectedDevice reflect the clicked row.
                row.IsSelected = true;
                // A Devices row can show Volume items inside it. Clicking one also selects that
                // volume in Volumes, so volume actions such as OpenVolume target it.
                if (list == Devices && source is FrameworkElement element && element.DataContext is Volume volume)
                {
                    Volumes.SelectedItem = volume;
                }
            }
            if (list.SelectedItem is null)
            {
                e.Handled = true;
                return;
            }
            menu.Items.Clear();
            foreach (object entry in entries())
            {
                menu.Items.Add(entry);
            }
        };
    }

    /// <summary>
    /// The menu item mirrors the button's text, its Tag (used as the icon key) and its enabled
    /// state at the moment the menu opens.
    /// </summary>
    private static MenuItem ActionItem(Button button) => Item(button.Content?.ToString() ?? "", button.Tag as string, (_, _) =>
    {
        // The enabled state is checked again on click, because the button may have been disabled
        // while the menu was open. Raising ClickEvent runs the button's own handler, so the logic
        // lives in one place.
        if (button.IsEnabled)
        {
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }, button.IsEnabled);

    private static MenuItem Item(string name, string? icon, RoutedEventHandler handler, bool enabled = true)
    {
        MenuItem item = new() { Header = name, Tag = icon, IsEnabled = enabled };
        item.Click += handler;
        return item;
    }

    private void AccentChanged(object sender, TextChangedEventArgs e) => PreviewTheme(sender, e);

    private void ChooseAccentClick(object sender, RoutedEventArgs e)
    {
        // If the current text is not a valid colour, the dialog starts from the Jade default.
        Color current = (Color)ColorConverter.ConvertFromString(ThemePalette.Normalize(AccentHex.Text) ?? ThemePalette.Jade);
        using Forms.ColorDialog dialog = new()
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B)
        };
        // A WinForms dialog needs an IWin32Window owner, so DialogOwner wraps this window's handle
        // to keep the dialog modal to it.
        if (dialog.ShowDialog(new DialogOwner(new WindowInteropHelper(this).Handle)) == Forms.DialogResult.OK)
        {
            // The result is written as uppercase #RRGGBB, which fires AccentChanged and previews
            // the colour.
            AccentHex.Text = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        }
    }

    private async void ExportThemeClick(object sender, RoutedEventArgs e)
    {
        // The accent is validated before the save dialog appears, so the user is not asked for a
        // file that could not be written.
        string? accent = ThemePalette.Normalize(AccentHex.Text);
        if (accent is null)
        {
            model.Status = "Introduce un color hexadecimal válido, por ejemplo #0B856F.";
            return;
        }

        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Filter = "USB Extracción segura · tema|*.puerto-theme.json",
            FileName = "USB-Extraccion-segura.puerto-theme.json",
            DefaultExt = ".puerto-theme.json",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await Run(async () =>
        {
            // The theme is built on the UI thread, which reads the checkboxes, before the file
            // write moves to a background thread.
            ExportedTheme theme = new(ExportedTheme.Identifier, Dark.IsChecked == true, accent, BlackLime.IsChecked == true);
            await Task.Run(() => LocalStore.SaveTheme(theme, dialog.FileName));
            model.Status = "Tema exportado.";
        });
    }

    private async void ImportThemeClick(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "USB Extracción segura · tema|*.puerto-theme.json|Archivos JSON|*.json" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await Run(async () =>
        {
            // Loading and saving happen off the UI thread. If the file is invalid, LoadTheme
            // throws before any preference is changed.
            await Task.Run(() =>
            {
                ExportedTheme theme = LocalStore.LoadTheme(dialog.FileName);
                model.Preferences.Dark = theme.Dark;
                model.Preferences.Accent = theme.Accent;
                model.Preferences.BlackLime = theme.BlackLime;
                LocalStore.Save(model.Preferences, LocalStore.Location);
            });
            // Controls are updated back on the UI thread after the preferences are saved, so they
            // show the imported values.
            Dark.IsChecked = model.Preferences.Dark;
            AccentHex.Text = model.Preferences.Accent;
            BlackLime.IsChecked = model.Preferences.BlackLime;
            // Index 2 is the dark tray look, which black-and-lime needs; index 0 follows the window.
            TrayLook.SelectedIndex = model.Preferences.BlackLime ? 2 : 0;
            // The palette is applied explicitly, because not every control assignment above
            // necessarily triggers a preview.
            ApplyPalette(model.Preferences.Dark, model.Preferences.Accent, model.Preferences.BlackLime);
            model.Status = "Tema importado y aplicado.";
        });
    }

    private void MinimizeCaptionClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseCaptionClick(object sender, RoutedEventArgs e) => Close();

    private void ResetQuickPositionClick(object sender, RoutedEventArgs e)
    {
        _ = Run(() =>
        {
            // A null position makes the quick panel fall back to opening beside the tray.
            model.Preferences.QuickPosition = null;
            LocalStore.Save(model.Preferences, LocalStore.Location);
            model.Status = "El panel volverá a abrirse junto a la bandeja.";
            return Task.CompletedTask;
        });
    }

    private void OpenWindowsTrayClick(object sender, RoutedEventArgs e) => _ = Run(() => Task.Run(() =>
    {
        // An ms-settings URI only opens through shell execution. The `using` releases the Process
        // handle straight away, and Task.Run keeps the launch off the UI thread.
        using (Process.Start(new ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true }))
        {
        }
    }));

    /// <summary>
    /// Rebuilds the list sorted by letter value. PreferredLetters maps an id to a letter.
    /// </summary>
    private void RefreshPreferredLetters()
    {
        // The selected id is remembered because assigning a new ItemsSource clears the selection.
        string? selected = (PreferredLetterList.SelectedItem as PreferredLetterItem)?.Id;
        PreferredLetterList.ItemsSource = model.Preferences.PreferredLetters.OrderBy(item => item.Value)
            .Select(item => new PreferredLetterItem(item.Key, item.Value)).ToArray();
        if (selected is not null)
        {
            // If the id no longer exists, FirstOrDefault yields null and the list ends up with no
            // selection.
            PreferredLetterList.SelectedItem = PreferredLetterList.Items.OfType<PreferredLetterItem>().FirstOrDefault(item => item.Id == selected);
        }
    }

    private async void RemovePreferredClick(object sender, RoutedEventArgs e)
    {
        if (PreferredLetterList.SelectedItem is not PreferredLetterItem item)
        {
            return;
        }
        await Run(() =>
        {
            // The id is also removed from attemptedLetters, so no record tied to the old
            // preference remains.
            model.Preferences.PreferredLetters.Remove(item.Id);
            attemptedLetters.Remove(item.Id);
            LocalStore.Save(model.Preferences, LocalStore.Location);
            // The list and the quick panel are refreshed only after saving, so both show the
            // stored state.
            RefreshPreferredLetters();
            UpdateQuickPanel();
            model.Status = "Preferencia de letra eliminada.";
            return Task.CompletedTask;
        });
    }
}
