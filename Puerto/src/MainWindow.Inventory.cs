/*
 * Builds the device inventory side of the main window. The largest piece is a modal dialog for a
 * blocked ejection. It lists the processes holding files on a device, re-checks them in the
 * background behind a spinner overlay, can ask one process to close, and can retry the ejection,
 * returning the result only on success. Other handlers keep the expanded state of inventory groups
 * across reloads, select volumes inside device rows by mouse or keyboard, open volumes, toggle
 * tray visibility and rebuild profile rows. The rest animate navigation and search, work out USB
 * connects and removals between two device snapshots, and show queued USB notices one popup at a
 * time.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WControls = System.Windows.Controls;
using WForms = System.Windows.Forms;
using MediaAnimation = System.Windows.Media.Animation;
using ControlsPrimitives = System.Windows.Controls.Primitives;

namespace Puerto;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null when the Devices list has no selection or its selected item is not a Device; the
    /// handlers below treat null as nothing to act on.
    /// </summary>
    Device? SelectedDevice => Devices.SelectedItem as Device;

    Volume? SelectedVolume => Volumes.SelectedItem as Volume;

    Profile? SelectedProfile => Profiles.SelectedItem as Profile;

    /// <summary>
    /// Returns the string produced by eject only when the user's eject attempt yields non-null and
    /// the dialog closes with DialogResult true; closing the dialog any other way returns null. The
    /// list starts from error.Blockers and is refreshed by retry, which also runs after every close
    /// attempt.
    /// </summary>
    string? ShowEjectBlockers(Device device, EjectBlockedException error, Func<Task<string>> eject)
    {
        // While busy is true the Closing handler cancels any close, so the dialog cannot be
        // dismissed in the middle of a check or an ejection.
        bool busy = false;
        string? result = null;
        // Declared before the Editor so its button callback can capture it; the lambda reads the
        // variable when clicked, after it has been assigned the check routine further down.
        Func<Task>? retry = null;
        var form = new Editor(this, "Expulsión bloqueada", false, false, "_Reintentar", true, () => retry?.Invoke()!);
        form.Closing += (_, args) =>
        {
            if (busy)
                args.Cancel = true;
        };
        // With the quick panel open it is closed first, and the dialog is made topmost when the
        // main window is hidden, so it is not left behind other windows.
        if (quickPanel is not null)
        {
            quickPanel.Close();
            form.Topmost = !IsVisible;
        }
        // Each volume becomes "letter · size", joined by "   /   ". For example, root "E:\" with
        // 64,000,000,000 bytes gives 64e9 / 1,073,741,824 ≈ 59.6, so "E: · 59.6 GiB"; sizes of 1
        // TiB or more are shown in TiB instead.
        form.DiagnosticHeading(device.Name, string.Join("   /   ", device.Volumes.Select(volume =>
        {
            // Roots that are not drive letters fall back to the volume name; if that is blank,
            // only the size is shown.
            string letter = VolumeInventory.IsLetter(volume.Root) ? volume.Root[..2] : volume.Name;
            string size = volume.Size >= 1024L * 1024 * 1024 * 1024
                ? $"{volume.Size / (double)(1024L * 1024 * 1024 * 1024):N1} TiB"
                : $"{volume.Size / (double)(1024L * 1024 * 1024):N1} GiB";
            return string.IsNullOrWhiteSpace(letter) ? size : $"{letter} · {size}";
        })));

        // Read-only, single full-row selection; every column binds to a VolumeBlocker property, so
        // items must be VolumeBlocker instances.
        var list = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            MinHeight = 120,
            MaxHeight = 200,
            Background = (Brush)Resources["Surface"],
            Foreground = (Brush)Resources["Ink"],
            RowBackground = (Brush)Resources["Surface"],
            GridLinesVisibility = DataGridGridLinesVisibility.None
        };
        // Columns are built in code, so the icon cell uses a FrameworkElementFactory template; its
        // image comes from the executable path through ProcessIconConverter.
        var iconFactory = new FrameworkElementFactory(typeof(Image));
        iconFactory.SetValue(WidthProperty, 18.0);
        iconFactory.SetValue(HeightProperty, 18.0);
        iconFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        iconFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        iconFactory.SetBinding(Image.SourceProperty, new Binding(nameof(VolumeBlocker.Executable)) { Converter = new ProcessIconConverter() });
        list.Columns.Add(new DataGridTemplateColumn { Header = "", CellTemplate = new DataTemplate { VisualTree = iconFactory }, Width = 32 });
        list.Columns.Add(new DataGridTextColumn { Header = "Proceso", Binding = new Binding(nameof(VolumeBlocker.Name)), Width = 145 });
        list.Columns.Add(new DataGridTextColumn { Header = "PID", Binding = new Binding(nameof(VolumeBlocker.Pid)), Width = 60 });
        list.Columns.Add(new DataGridTextColumn { Header = "Ruta del ejecutable", Binding = new Binding(nameof(VolumeBlocker.ExecutableDisplay)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        list.Columns.Add(new DataGridTextColumn { Header = "Archivo abierto", Binding = new Binding(nameof(VolumeBlocker.Path)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Header and cell styles take the window's theme brushes, with a separate trigger for the
        // selected cell's background and border.
        var columnHeaderStyle = new Style(typeof(ControlsPrimitives.DataGridColumnHeader));
        columnHeaderStyle.Setters.Add(new Setter(BackgroundProperty, Resources["Hover"]));
        columnHeaderStyle.Setters.Add(new Setter(ForegroundProperty, Resources["Ink"]));
        list.ColumnHeaderStyle = columnHeaderStyle;
        var cellStyle = new Style(typeof(DataGridCell));
        cellStyle.Setters.Add(new Setter(ForegroundProperty, Resources["Ink"]));
        cellStyle.Setters.Add(new Setter(BackgroundProperty, Resources["Surface"]));
        var selectedCellTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selectedCellTrigger.Setters.Add(new Setter(BackgroundProperty, Resources["Selected"]));
        selectedCellTrigger.Setters.Add(new Setter(BorderBrushProperty, Resources["Accent"]));
        cellStyle.Triggers.Add(selectedCellTrigger);
        list.CellStyle = cellStyle;
        form.Add("Aplicaciones con archivos abiertos", list);
        // Starts collapsed and only becomes visible once a row is selected, through the
        // SelectionChanged handler.
        var details = new Expander
        {
            Header = "Archivo de la fila seleccionada",
            Visibility = Visibility.Collapsed,
            IsExpanded = true,
            Foreground = (Brush)Resources["Ink"]
        };
        var path = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
        details.Content = path;
        form.Add("Detalles del bloqueo", new ContentControl { Content = details });

        // Cancelled in the finally after ShowDialog returns, so a check still in flight stops at
        // its next ThrowIfCancellationRequested instead of touching a closed dialog.
        using var cancellationSource = new CancellationTokenSource();
        var cancellation = cancellationSource.Token;
        var status = form.Note("");
        // The editor's content is detached and placed in a Grid so the overlay can share its cell
        // and cover it; Content is cleared first because a WPF element can have only one logical
        // parent.
        var content = (UIElement)form.Content!;
        form.Content = null;
        var grid = new Grid();
        grid.Children.Add(content);
        var rotation = new RotateTransform();
        // A dashed ring rotated about its centre by rotation; the 18/11 dash pattern leaves
        // visible gaps so the turning can be seen.
        var spinner = new Ellipse
        {
            Width = 30,
            Height = 30,
            StrokeThickness = 3,
            Stroke = (Brush)form.Resources["Accent"],
            StrokeDashArray = new DoubleCollection { 18, 11 },
            StrokeDashCap = PenLineCap.Round,
            RenderTransform = rotation,
            RenderTransformOrigin = new Point(.5, .5)
        };
        var progress = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // Polite live setting lets screen readers announce progress text changes without
        // interrupting.
        AutomationProperties.SetLiveSetting(progress, AutomationLiveSetting.Polite);
        var card = new StackPanel();
        card.Children.Add(spinner);
        card.Children.Add(progress);
        // Black at alpha 75 of 255 dims the whole dialog; visible only during a check and after a
        // successful ejection.
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(75, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            Child = new Border
            {
                Background = (Brush)form.Resources["Surface"],
                BorderBrush = (Brush)form.Resources["Line"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(22, 16, 22, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = card
            }
        };
        grid.Children.Add(overlay);
        form.Content = grid;
        // selectedPath remembers which file row to reselect after the list is replaced;
        // currentVeto holds the latest blocking exception and is the template for the next query.
        string? selectedPath = null;
        var currentVeto = error;
        // Declared up front so each button's handler can enable or disable both.
        WControls.Button? close = null;
        WControls.Button? unlock = null;

        // The row whose path matches selectedPath is selected again in the new list.
        void ShowBlockers(IReadOnlyList<VolumeBlocker> blockers)
        {
            list.ItemsSource = blockers;
            list.SelectedItem = blockers.FirstOrDefault(blocker => string.Equals(blocker.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
        }

        // Shows the overlay, waits, searches for blockers on a worker thread and updates the list
        // and status. The cancellation check after each await stops the work once the dialog has
        // closed, and the finally always restores the idle state.
        retry = async () =>
        {
            try
            {
                busy = true;
                status.Text = "";
                overlay.Visibility = Visibility.Visible;
                progress.Text = "Verificando…";
                // Honours the system animation setting; without animation the ring is simply left
                // tilted at 45 degrees.
                if (SystemParameters.ClientAreaAnimation)
                    rotation.BeginAnimation(RotateTransform.AngleProperty, new MediaAnimation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = MediaAnimation.RepeatBehavior.Forever });
                else
                    rotation.Angle = 45;
                await Task.Delay(TimeSpan.FromSeconds(1.2));
                cancellation.ThrowIfCancellationRequested();
                // The query carries no earlier blockers, so only processes found now are listed.
                var query = new EjectBlockedException(currentVeto.Message, [], currentVeto.Veto, currentVeto.FileHint, currentVeto.VetoName);
                var blockers = await Task.Run(() => Storage.FindEjectBlockers(device, query, cancellation));
                cancellation.ThrowIfCancellationRequested();
                // currentVeto is replaced only when blockers were found, so an empty result keeps
                // the previous blocker set as the template for later queries.
                if (blockers.Length > 0)
                    currentVeto = new EjectBlockedException(currentVeto.Message, blockers, currentVeto.Veto, currentVeto.FileHint, currentVeto.VetoName);
                // The selected row's path is read before ShowBlockers replaces the items.
                if (list.SelectedItem is VolumeBlocker selected)
                    selectedPath = selected.Path;
                ShowBlockers(blockers);
                // Status wording: 0 reports the volume free, 1 uses the singular sentence, and any
                // larger count is prefixed to the plural sentence, for example "3 procesos…".
                if (blockers.Length == 0)
                    status.Text = "El volumen está libre.";
                else if (blockers.Length == 1)
                    status.Text = "1 proceso retiene apertura de archivos.";
                else
                    status.Text = blockers.Length + " procesos retienen apertura de archivos.";
                // Keeps the overlay up for another 150 ms after the list updates before the
                // finally hides it.
                await Task.Delay(150);
                cancellation.ThrowIfCancellationRequested();
            }
            catch (EjectBlockedException exception)
            {
                // A blocking exception from the query becomes the current veto and its blockers
                // are shown, keeping the current row selected by path.
                currentVeto = exception;
                selectedPath = null;
                if (list.SelectedItem is VolumeBlocker selected)
                    selectedPath = selected.Path;
                ShowBlockers(exception.Blockers);
                status.Text = "Todavía hay archivos en uso.";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Other failures are reported as a warning; cancellation is excluded, so a check
                // cut short by the dialog closing is not reported.
                ThemedMessage.Show(form, $"Windows no pudo verificar los bloqueos: {exception.Message}", "No se pudo verificar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Passing null stops the rotation animation; busy is cleared on every path so the
                // dialog can close again.
                rotation.BeginAnimation(RotateTransform.AngleProperty, null);
                overlay.Visibility = Visibility.Collapsed;
                busy = false;
            }
        };
        // Without a selected row the user is warned and the list is simply re-checked. Otherwise
        // the process is looked up by PID only to warn when it is explorer, then asked to close.
        close = form.Action("Cerrar aplicación", async () =>
        {
            var blocker = list.SelectedItem as VolumeBlocker;
            if (blocker is null)
            {
                ThemedMessage.Show(form, "Selecciona una aplicación de la lista.", "No hay selección", MessageBoxButton.OK, MessageBoxImage.Warning);
                retry?.Invoke();
                return;
            }
            System.Diagnostics.Process? process = null;
            try
            {
                // GetProcessById raises ArgumentException when no process has that PID; that case
                // is swallowed below, so a process that already exited goes straight to the
                // refresh.
                process = System.Diagnostics.Process.GetProcessById((int)blocker.Pid);
                if (string.Equals(process.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase))
                    ThemedMessage.Show(form, "Explorer será cerrado. La barra, el escritorio y las ventanas abiertas desaparecerán hasta que lo reinicies desde el Administrador de tareas o cierres sesión.", "Explorer afecta toda la sesión", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Only a polite close is requested. RestartManager first re-checks that the process
                // still holds the file, and refuses system and critical processes.
                await RestartManager.Close(blocker, device, false);
            }
            catch (ArgumentException)
            {
            }
            catch (Exception exception)
            {
                // Any other failure is shown with the message EjectionFeedback builds from the
                // exception.
                ThemedMessage.Show(form, $"Windows no permitió cerrar «{blocker.Name}»: {EjectionFeedback.ActionFailure(exception)}", "Cierre rechazado", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The Process object serves only for the name check and is released whatever
                // happened.
                process?.Dispose();
            }
            // After every outcome the blockers are searched again, so the list reflects whether
            // the close took effect.
            if (retry is not null)
                await retry();
        }, true, true, false);
        // Disables both buttons and sets busy while eject runs. A non-null result closes the
        // dialog so ShowDialog returns it; a null result or a blocking exception keeps the dialog
        // open with refreshed rows.
        unlock = form.Action("Liberar bloqueos y expulsar", async () =>
        {
            busy = true;
            status.Text = "Preparando la liberación segura.";
            close!.IsEnabled = unlock!.IsEnabled = false;
            try
            {
                string? ejected = await eject();
                if (ejected is not null)
                {
                    overlay.Visibility = Visibility.Visible;
                    result = ejected;
                    // busy must be false before DialogResult is set, because setting it closes the
                    // window and the Closing handler would cancel that close while busy.
                    busy = false;
                    form.DialogResult = true;
                    return;
                }
            }
            catch (EjectBlockedException exception)
            {
                currentVeto = exception;
                ShowBlockers(exception.Blockers);
                status.Text = "Todavía hay archivos en uso.";
            }
            finally
            {
                // Also runs after the successful return, where busy is already false.
                busy = false;
            }
            // Reached only when the ejection did not succeed; buttons are re-enabled and focus
            // returns to the eject button.
            close.IsEnabled = unlock.IsEnabled = true;
            unlock.Focus();
        }, true, true, false);
        // Selecting a row reveals the details box with that row's file path; clearing the
        // selection leaves the last path shown.
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is VolumeBlocker process)
            {
                details.Visibility = Visibility.Visible;
                path.Text = process.Path;
            }
        };
        // The initial rows come from the exception, and a check starts immediately without
        // waiting. It shows the overlay synchronously, then continues after its delay, once
        // ShowDialog is running.
        ShowBlockers(error.Blockers);
        retry?.Invoke();
        // Once the form has rendered, the row whose file path matches selectedPath is reselected,
        // comparing case-insensitively.
        form.ContentRendered += (_, _) =>
        {
            if (list.Items.Count > 0 && !string.IsNullOrWhiteSpace(selectedPath))
            {
                for (int index = 0; index < list.Items.Count; index++)
                {
                    if (list.Items[index] is VolumeBlocker process && string.Equals(process.Path, selectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        list.SelectedIndex = index;
                        break;
                    }
                }
            }
        };
        try
        {
            // Blocks until the dialog closes; result is returned only when it closed with
            // DialogResult true.
            return form.ShowDialog() == true ? result : null;
        }
        finally
        {
            cancellationSource.Cancel();
        }
    }

    /// <summary>
    /// The string header is the group key. A weak reference lets the map point at the expander
    /// without keeping it alive after its container is discarded. Groups with no stored state open
    /// expanded.
    /// </summary>
    void InventoryGroupLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Expander expander || expander.Header is not string name)
            return;
        groupControls[name] = new WeakReference<Expander>(expander);
        expander.IsExpanded = expandedGroups.GetValueOrDefault(name, true);
    }

    /// <summary>
    /// The state is stored even when no live expander exists, so InventoryGroupLoaded applies it
    /// when the group next loads.
    /// </summary>
    void ExpandInventoryGroup(string name)
    {
        expandedGroups[name] = true;
        if (groupControls.TryGetValue(name, out var reference) && reference.TryGetTarget(out var expander))
            expander.IsExpanded = true;
    }

    /// <summary>
    /// Changes are recorded only while the expander is loaded; changes made while it is not loaded
    /// leave the stored state untouched.
    /// </summary>
    void InventoryGroupChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not Expander expander || expander.Header is not string name)
            return;
        if (expander.IsLoaded)
            expandedGroups[name] = expander.IsExpanded;
    }

    /// <summary>
    /// Works only when the click lands on an element whose data is a Volume inside a Devices row.
    /// It selects both that device row and the volume; a double click is marked handled and opens
    /// the volume.
    /// </summary>
    void InventoryVolumeClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not FrameworkElement element
            || element.DataContext is not Volume volume
            || ItemsControl.ContainerFromElement(Devices, element) is not ListBoxItem item)
            return;

        item.IsSelected = true;
        Volumes.SelectedItem = volume;
        if (e.ClickCount == 2)
        {
            e.Handled = true;
            OpenClick(sender, e);
        }
    }

    /// <summary>
    /// Enter, Apps and F10 all select the device row and volume, but only Enter is handled and
    /// opens it. The other two keys stay unhandled, so their default processing still runs after
    /// the selection changes.
    /// </summary>
    void InventoryVolumeKey(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement element
            || element.DataContext is not Volume volume
            || ItemsControl.ContainerFromElement(Devices, element) is not ListBoxItem item
            || (e.Key is not Key.Enter and not Key.Apps and not Key.F10))
            return;

        item.IsSelected = true;
        Volumes.SelectedItem = volume;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            OpenClick(sender, e);
        }
    }

    /// <summary>
    /// Does nothing for no device or no volumes, and opens a single volume directly. With several
    /// volumes it asks which one, preselecting the selected volume or the first.
    /// </summary>
    async void BrowseDeviceClick(object sender, RoutedEventArgs e)
    {
        var device = SelectedDevice;
        if (device is null || device.Volumes.Length == 0)
            return;
        if (device.Volumes.Length == 1)
        {
            await Run(() => OpenAsync(device.Volumes[0].Root));
            return;
        }
        var form = new Editor(this, "Abrir volumen", false, false, "_Abrir", false, null);
        var volumes = new ComboBox
        {
            ItemsSource = device.Volumes,
            DisplayMemberPath = nameof(Volume.Display),
            SelectedItem = SelectedVolume ?? device.Volumes[0]
        };
        form.Add("Volumen", volumes);
        if (form.ShowDialog() == true && volumes.SelectedItem is Volume selected)
            await Run(() => OpenAsync(selected.Root));
    }

    /// <summary>
    /// Devices marked InventoryOnly are never moved in or out of the tray.
    /// </summary>
    async void VisibilityClick(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is { InventoryOnly: false } device)
            await ChangeTrayVisibility(device);
    }

    /// <summary>
    /// Flips Hidden in a copy of the device's settings and stores it. It then expands whichever
    /// group the device now falls into, so the moved row stays visible, and saves.
    /// </summary>
    Task ChangeTrayVisibility(Device device) => Run(() =>
    {
        var settings = model.For(device);
        model.Preferences.Devices[device.Id] = settings with { Hidden = !settings.Hidden };
        string destination = model.InTray(device) ? "Mostrados en el menú" : "Ocultos del menú";
        ExpandInventoryGroup(destination);
        Save();
        return Task.CompletedTask;
    });

    /// <summary>
    /// True when at least one tray-visible profile matches the mapping.
    /// </summary>
    bool ShowMappingInTray(Mapping mapping) =>
        model.Profiles.Any(profile => profile.ShowInTray && Matches(profile, mapping));

    /// <summary>
    /// Rebuilds the rows from stored profiles and re-selects the previously selected profile by Id,
    /// since the replaced rows are new objects. Status prefers a connection notice, then the
    /// matching mapping's status, then the stored one; the letter prefers the live mapping's.
    /// </summary>
    void UpdateProfileRows()
    {
        var id = SelectedProfile?.Id;
        Dashboard.Replace(model.Profiles, model.Preferences.Profiles.Select(profile => profile with
        {
            // A notice left by Connect wins over the state of the matching live mapping.
            Status = connectionNotices.GetValueOrDefault(profile.Id) ?? model.Mappings.FirstOrDefault(mapping => Matches(profile, mapping))?.Status ?? profile.Status,
            DisplayLetter = model.Mappings.FirstOrDefault(mapping => Matches(profile, mapping))?.Letter ?? profile.Letter
        }));
        if (id is not null)
            Profiles.SelectedItem = model.Profiles.FirstOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// SelectionChanged bubbles from nested selectors, so only events from Navigation itself
    /// trigger the 135 ms fade from 0.78 opacity; skipped when hidden or animations are off.
    /// </summary>
    void NavigationChanged(object sender, WControls.SelectionChangedEventArgs args)
    {
        if (args.Source != Navigation || !IsVisible || !SystemParameters.ClientAreaAnimation)
            return;
        if (Navigation.Template.FindName("PART_SelectedContentHost", Navigation) is UIElement host)
            host.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(.78, 1, TimeSpan.FromMilliseconds(135)));
    }

    void ToggleSearchClick(object sender, RoutedEventArgs args) => ShowSearch(!SearchPanel.IsVisible);

    /// <summary>
    /// Escape closes the search and is handled so it goes no further; other keys pass through.
    /// </summary>
    void SearchKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape)
            return;
        args.Handled = true;
        ShowSearch(false);
    }

    /// <summary>
    /// Hiding clears the query and returns focus to the search button. Showing slides the panel
    /// down from 6 px above while fading it in over 160 ms, when animations are allowed, then
    /// focuses the box.
    /// </summary>
    void ShowSearch(bool show)
    {
        SearchPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            Search.Clear();
            SearchButton.Focus();
            return;
        }
        if (SystemParameters.ClientAreaAnimation)
        {
            var transform = new TranslateTransform();
            SearchPanel.RenderTransform = transform;
            var duration = TimeSpan.FromMilliseconds(160);
            transform.BeginAnimation(TranslateTransform.YProperty, new MediaAnimation.DoubleAnimation(-6, 0, duration));
            SearchPanel.BeginAnimation(OpacityProperty, new MediaAnimation.DoubleAnimation(0, 1, duration));
        }
        Search.Focus();
    }

    /// <summary>
    /// Only USB devices that are not InventoryOnly produce notices.
    /// </summary>
    static bool IsNotifiableUsb(Device device) => !device.InventoryOnly && device.Bus == "USB";

    /// <summary>
    /// Compares snapshots by Id, case-insensitively; ToDictionary throws if a snapshot holds two
    /// matching Ids. For example, before {A, B}, after {B, C} and confirmed {A} yield only C as
    /// Connected. Connections are yielded before removals, lazily on enumeration.
    /// </summary>
    internal static IEnumerable<(Device Device, UsbChange Change)> UsbChanges(Device[] before, Device[] after, IReadOnlySet<string> confirmed)
    {
        var old = before.Where(IsNotifiableUsb).ToDictionary(device => device.Id, StringComparer.OrdinalIgnoreCase);
        var current = after.Where(IsNotifiableUsb).ToDictionary(device => device.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var (id, device) in current)
            if (!old.ContainsKey(id))
                yield return (device, UsbChange.Connected);
        foreach (var (id, device) in old)
            if (!current.ContainsKey(id) && !confirmed.Contains(id))
                yield return (device, UsbChange.Removed);
    }

    /// <summary>
    /// The queue holds at most 8 notices; at 8 the oldest is dropped before the new one is added.
    /// The version counter increases with each queued notice.
    /// </summary>
    void QueueDeviceNotice(Device device, UsbChange change)
    {
        if (!model.Preferences.ShowOperationNotifications || !IsNotifiableUsb(device))
            return;
        deviceNoticeVersion++;
        if (deviceNotices.Count == 8)
            deviceNotices.Dequeue();
        deviceNotices.Enqueue(new DeviceNotice(device, change));
        ShowNextDeviceNotice();
    }

    /// <summary>
    /// Only one popup is shown at a time: a non-null deviceNotice means one is open. Turning
    /// notifications off discards everything queued.
    /// </summary>
    void ShowNextDeviceNotice()
    {
        var preferences = model.Preferences;
        if (!preferences.ShowOperationNotifications)
            deviceNotices.Clear();
        if (exiting || deviceNotice is not null || !deviceNotices.TryDequeue(out var notice))
            return;
        // TrayLook 1 passes false and 2 passes true; any other value follows the Dark preference.
        var popup = new QuickPanel(preferences.TrayLook switch { 1 => false, 2 => true, _ => preferences.Dark }, false, true, this, preferences.Accent, 0, preferences.BlackLime);
        var device = notice.Device;
        // Distinct drive letters are appended to the name, for example volumes E:\ and F:\ give
        // "Name (E:, F:)"; with no letters only the name is shown.
        string letters = string.Join(", ", device.Volumes
            .Where(volume => VolumeInventory.IsLetter(volume.Root))
            .Select(volume => volume.Root[..2])
            .Distinct(StringComparer.OrdinalIgnoreCase));
        string name = letters.Length == 0 ? DeviceName(device) : $"{DeviceName(device)} ({letters})";
        string message = notice.Change switch
        {
            UsbChange.Connected => "Dispositivo USB conectado",
            UsbChange.Ejected => "Ya puedes desconectar la unidad",
            _ => "Dispositivo USB desconectado"
        };
        popup.SetNotice(message, name, notice.Change == UsbChange.Ejected ? "eject" : "usb", DeviceIcon.Decode(model.For(device).IconImage));
        // The display time is clamped to 1–30 seconds, so 0 becomes 1 and 45 becomes 30.
        DispatcherTimer timer = new()
        {
            Interval = TimeSpan.FromSeconds(Math.Clamp(preferences.NotificationSeconds, 1, 30))
        };
        timer.Tick += (_, _) => popup.Close();
        // Closing frees the slot and, unless exiting, queues the next notice through the
        // dispatcher so it starts after this close has finished.
        popup.Closed += (_, _) =>
        {
            timer.Stop();
            deviceNotice = null;
            if (!exiting)
                Dispatcher.BeginInvoke(ShowNextDeviceNotice);
        };
        deviceNotice = popup;
        // Without a stored panel point, the popup opens 8 px inside the bottom-right corner of the
        // primary screen's working area, or of the screen under the cursor when there is no
        // primary screen.
        var area = WForms.Screen.PrimaryScreen?.WorkingArea ?? WForms.Screen.FromPoint(WForms.Cursor.Position).WorkingArea;
        popup.OpenAtPointer(preferences.QuickPosition, quickPanelReference ?? new System.Drawing.Point(area.Right - 8, area.Bottom - 8));
        timer.Start();
    }

    /// <summary>
    /// These handlers use tab index 0 for devices, 1 for network and 2 for options.
    /// </summary>
    void OptionsClick(object sender, RoutedEventArgs e) => Navigation.SelectedIndex = 2;

    void ShowDevicesClick(object sender, RoutedEventArgs e) => Navigation.SelectedIndex = 0;

    void ShowNetworkClick(object sender, RoutedEventArgs e) => Navigation.SelectedIndex = 1;

    void QuickMenuClick(object sender, RoutedEventArgs e) => ToggleQuickPanel();

    void HelpClick(object sender, RoutedEventArgs e)
    {
        // The shortcut hint is added only when a quick key is set, for example "U" adds " o
        // Ctrl+Alt+U".
        string quick = model.Preferences.QuickKey.Length == 0 ? "" : " o Ctrl+Alt+" + model.Preferences.QuickKey;
        ThemedMessage.Show(this, $"Abre el acceso rápido con clic izquierdo en la bandeja{quick}.\nUsa Tab o las flechas para recorrer las acciones, Enter para activarlas y Esc para cerrar.\nSelecciona un dispositivo y abre Propiedades para administrar sus volúmenes.", "Ayuda de USB Extracción segura", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, "_Sí", "_No");
    }
}
