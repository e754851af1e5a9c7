/*
 * Handles the tray side of the main window: the tray icon and tooltip, the quick access panel, the
 * volume section of the device editor, and tracking of ejected USB devices that can still be
 * reactivated. ToggleQuickPanel creates the panel, wires its events and calls UpdateQuickPanel,
 * which rebuilds every action and section from the model. UpdateQuickPanel does nothing while no
 * panel is open. Panel actions go through RunQuick, which lets one quick operation run at a time
 * through the shared quickBusy flag. ReconcileEjectedDevices prunes ejectedDevices, recomputes
 * recoverableDevices and model.Ejected, and starts or stops recoveryPresenceTimer, whose tick runs
 * it again.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Forms = System.Windows.Forms;

namespace Puerto;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a console in the application folder that runs the CLI help, or shows a message when
    /// puerto-cli.exe is not beside the executable. /K keeps the cmd window open after the help
    /// text prints. The returned Process is disposed at once, which releases its handle without
    /// waiting, and the null-conditional covers Start returning no process.
    /// </summary>
    private void CliClick(object s, RoutedEventArgs e)
    {
        var directory = AppContext.BaseDirectory;
        if (!File.Exists(Path.Combine(directory, "puerto-cli.exe")))
        {
            ThemedMessage.Show(this, "La consola está incluida junto a usbext.exe en el instalador y en el ZIP portátil.", "Línea de comandos");
            return;
        }

        // Uses cmd.exe from the system directory with the base directory as working folder, so the
        // bare name puerto-cli.exe resolves next to the application.
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
        {
            WorkingDirectory = directory,
            UseShellExecute = true,
        };
        startInfo.ArgumentList.Add("/K");
        startInfo.ArgumentList.Add("puerto-cli.exe help");
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// Adds the volume controls to the editor. All controls and both pending dictionaries are
    /// handed to one VolumeProperties object, so its handlers share the same state. A device
    /// without volumes gets only a note.
    /// </summary>
    void AddVolumeProperties(Editor form, Device device,
        Dictionary<string, string?> pendingPreferences, Dictionary<string, string> pendingLetters)
    {
        if (device.Volumes.Length == 0)
        {
            form.Note("Este dispositivo no tiene volúmenes accesibles.");
            return;
        }

        var choices = device.Volumes.ToList();
        var selector = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(Volume.Display) };
        form.Add("Volumen", selector);
        var label = form.Text("Etiqueta");
        var letterStatus = form.Note("");
        var letter = new ComboBox();
        form.Add("Letra de unidad", letter);
        var preferred = form.Check("Conservar la letra como preferida", false);
        var mounts = new ComboBox();
        form.Add("Puntos de montaje actuales", mounts);
        var info = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
        form.Add("Sistema de archivos y capacidad", new ContentControl { Content = info });
        var fields = new VolumeProperties { owner = this, form = form, choices = choices, selector = selector, label = label,
            letter = letter, preferred = preferred, mounts = mounts, info = info, letterStatus = letterStatus,
            pendingPreferences = pendingPreferences, pendingLetters = pendingLetters };

        selector.SelectionChanged += fields.SelectorSelectionChanged;
        preferred.Checked += fields.PreferredClick;
        preferred.Unchecked += fields.PreferredClick;
        // Preselects the window's current volume. When it is null or not among this device's
        // volumes, FindIndex yields -1 and the fallback picks the first volume. Setting
        // SelectedIndex raises SelectionChanged on the handler attached above.
        fields.selected = SelectedVolume!;
        selector.SelectedIndex = fields.selected != null ? choices.FindIndex(fields.IsSelected) : 0;
        if (selector.SelectedIndex < 0)
            selector.SelectedIndex = 0;
        // Label, mount and unmount actions are enabled when at least one volume is not Protected.
        // Browsing stays enabled even for read-only volumes.
        var editable = choices.Any(item => !item.Protected);
        form.Action("Aplicar etiqueta", fields.ChangeLabel,
            editable, false, false);
        form.Action("Montar en carpeta NTFS…", fields.Browse,
            editable, false, false);
        form.Action("Quitar punto de montaje seleccionado",
            fields.RemoveMount,
            editable, false, false);
        form.Action("Explorar unidad", fields.OpenSelected,
            true, false, false);
        // This handler is attached only after the initial selection has filled the form, so
        // opening the editor records no pending letter or preference.
        letter.SelectionChanged += fields.LetterSelectionChanged;
    }

    /// <summary>
    /// Builds the letter status line. The current letter is the first two characters of Root, such
    /// as "E:". Extra text appears only when the preferred letter is two characters long and
    /// differs from the current one. Example: current "E:", preferred "F:", assigned containing
    /// "F:\" gives "F: está ocupada", because the trailing backslash is trimmed before comparing.
    /// If F is free but reserved is "ABF", the first character matches and the reserved text is
    /// returned.
    /// </summary>
    internal static string DescribeVolumeLetters(Volume volume, string? preferred, string reserved, IEnumerable<string> assigned)
    {
        var current = VolumeInventory.IsLetter(volume.Root) ? volume.Root[..2] : null;
        var status = $"Letra actual: {current ?? "Sin letra"} · Preferida: {preferred ?? "Sin definir"}";
        if (preferred == null || preferred.Length != 2 || StringComparer.OrdinalIgnoreCase.Equals(current, preferred))
            return status;
        if (assigned.Any(root => root.TrimEnd('\\').Equals(preferred, StringComparison.OrdinalIgnoreCase)))
            return $"{status} · {preferred} está ocupada.";
        if (reserved.Contains(preferred[0], StringComparison.OrdinalIgnoreCase))
            return $"{status} · {preferred} está reservada en la configuración.";
        return volume.Protected
            ? $"{status} · El volumen está en modo de consulta."
            : $"{status} · Windows todavía no ha asignado la letra preferida.";
    }

    /// <summary>
    /// A pending update overrides whatever state the caller passes. The badge count is zero unless
    /// ShowTrayCount is on. Otherwise it counts tray devices that are not in ejectedDevices.
    /// </summary>
    void SetTrayState(TrayState state)
    {
        if (availableUpdate != null)
            state = TrayState.Update;
        var count = model.Preferences.ShowTrayCount
            ? model.Inventory.Count(device => model.InTray(device) && !ejectedDevices.ContainsKey(device.Id))
            : 0;
        tray.Icon = trayBadges.Get(state, count);
        tray.Text = state switch
        {
            TrayState.Update => $"Actualización {UpdateFeed.DisplayVersion(availableUpdate!.Version)} disponible",
            TrayState.Empty => "USB Extracción segura · Sin dispositivos",
            TrayState.Scanning => "USB Extracción segura · Actualizando",
            TrayState.Recovery => "USB Extracción segura · Reactivación disponible",
            TrayState.ReadyWithRecovery => "USB Extracción segura · Conectados y reactivables",
            _ => "USB Extracción segura · Dispositivos conectados",
        };
    }

    /// <summary>
    /// Works as a toggle: a second call closes the open panel. Any device notice is closed first,
    /// and the cursor position is stored before the panel opens.
    /// </summary>
    void ToggleQuickPanel()
    {
        if (quickPanel != null)
        {
            quickPanel.Close();
            return;
        }

        deviceNotice?.Close();
        quickPanelReference = Forms.Cursor.Position;
        var preferences = model.Preferences;
        // TrayLook 1 forces light and 2 forces dark. Any other value follows the Dark checkbox.
        var dark = preferences.TrayLook switch { 1 => false, 2 => true, _ => Dark.IsChecked == true };
        var panel = new QuickPanel(dark, preferences.CompactTray, preferences.ShowTrayCapacity, this, AccentHex.Text,
            preferences.TrayIconSize, preferences.BlackLime);
        // The field is assigned before UpdateQuickPanel runs, because that method returns early
        // when quickPanel is null.
        quickPanel = panel;
        // Saving the position can fail on disk or permission errors. Those two exception types
        // become a status message instead of propagating.
        panel.PositionSaved += position =>
        {
            model.Preferences.QuickPosition = position;
            try { LocalStore.Save(model.Preferences, LocalStore.Location); }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                model.Status = "No se pudo guardar la posición del acceso rápido.";
            }
        };
        // Clearing the field on close lets the next toggle build a fresh panel and makes
        // UpdateQuickPanel a no-op in the meantime.
        panel.Closed += (_, _) => quickPanel = null;
        UpdateQuickPanel();
        panel.OpenAtPointer(preferences.QuickPosition);
    }

    /// <summary>
    /// Rebuilds the panel content. Tray devices exclude hidden ones and any device in
    /// ejectedDevices. The eject-all action captures the devices with an EjectId at rebuild time,
    /// so its count reflects the last rebuild.
    /// </summary>
    void UpdateQuickPanel()
    {
        if (quickPanel is not { } panel)
            return;
        var devices = SortTrayDevices(model.Inventory.Where(device => model.InTray(device) &&
            !ejectedDevices.ContainsKey(device.Id)));
        var connectedDevices = devices.Where(device => device.EjectId.Length > 0).ToArray();
        var actions = new List<QuickAction>
        {
            new("Actualizar dispositivos y unidades de red", "⟳",
                () => RunQuick(Refresh, true, "Actualizando…")),
            new("Buscar cambios de hardware en Windows", "⌕",
                () => RunQuick(async () =>
                {
                    // Asks PnP to rescan hardware, then refreshes the inventory whatever the
                    // result. A RestartRequired result replaces the refresh status with a restart
                    // notice.
                    var result = await DeviceControl.RunPnp("/scan-devices");
                    await Refresh();
                    if (result == PnpResult.RestartRequired)
                        model.Status = "Windows necesita reiniciarse para completar la detección.";
                }, true, "Procesando…")),
            new("Abrir ventana principal", "▣", () => OpenQuickDestination()),
            new("Opciones", "⚙", () => OpenQuickDestination(
                viewAction: () => Navigation.SelectedIndex = 2), false, true),
            new("Cerrar acceso rápido", "×", panel.Close, false, true),
        };
        // Eject-all goes right after the refresh action and appears only when at least one visible
        // device can be ejected. It opens the main window before confirming.
        if (connectedDevices.Length != 0)
            actions.Insert(1, new("Expulsar todos los dispositivos visibles", "⏏", () =>
            {
                OpenQuickDestination();
                if (Confirm($"¿Expulsar los {connectedDevices.Length} dispositivo(s) visibles?"))
                    _ = Run(() => EjectMany(connectedDevices));
            }));
        // Network entries are mappings with a letter that are shown in the tray, plus tray
        // profiles that no shown mapping matches. Those profiles get only a Connect action.
        var networkMappings = model.Mappings.Where(mapping => mapping.Letter.Length > 0 && ShowMappingInTray(mapping)).ToArray();
        var networkUnits = networkMappings.Select(NetworkCard)
            .Concat(model.Profiles.Where(profile => profile.ShowInTray && !networkMappings.Any(mapping => Matches(profile, mapping)))
                .Select(profile => new QuickEntry(profile.Name, profile.Status + " · " + profile.Unc, "⌘",
                    new[]
                    {
                        new QuickAction("Conectar " + profile.Name, "+", () => RunQuick(() => Connect(profile, null), true,
                            "Conectando con " + profile.Name + "…")),
                    }, [], false, null)))
            .ToArray();
        // A device listed as recoverable is shown as ejected but still connected. Otherwise its
        // own RecoveryStatus is shown. Reconnect looks up the record at click time and does
        // nothing if it has since been dropped.
        var ejectedUnits = model.Ejected.Select(item =>
        {
            var preferences = model.For(item);
            return new QuickEntry(DeviceName(item),
                recoverableDevices.Any(record => record.Device.Id == item.Id) ? "Expulsado · sigue conectado" : item.RecoveryStatus,
                "usb",
                new[]
                {
                    new QuickAction("Reconectar", "return", () =>
                    {
                        if (ejectedDevices.TryGetValue(item.Id, out var record))
                            RunQuick(() => Reactivate(record), true, "Reconectando " + DeviceName(item) + "…");
                    }, false, false, true),
                },
                [], false, DeviceIcon.Decode(preferences.IconImage));
        }).ToArray();
        // The hidden-devices count covers every inventory device not in the tray. Its callback
        // opens the devices tab, expands the hidden group, clears the search so the filter cannot
        // hide matches, and selects the first hidden device.
        panel.SetItems(actions.ToArray(),
            new[]
            {
                new QuickSection("Dispositivos", devices.Select(DeviceCard).ToArray()),
                new QuickSection("USB expulsados", ejectedUnits),
                new QuickSection("Unidades de red", networkUnits),
            },
            model.Inventory.Count(device => !model.InTray(device)),
            () => OpenQuickDestination(viewAction: () =>
            {
                Navigation.SelectedIndex = 0;
                ExpandInventoryGroup("Ocultos del menú");
                Search.Clear();
                Devices.SelectedItem = model.Devices.FirstOrDefault(device => device.TrayGroup == "Ocultos del menú");
                if (Devices.SelectedItem != null)
                    Devices.ScrollIntoView(Devices.SelectedItem);
            }));
    }

    /// <summary>
    /// Prefers the user's custom name when it is non-empty, otherwise the device's own name.
    /// </summary>
    string DeviceName(Device device) => model.For(device).Name is { Length: > 0 } name ? name : device.Name;

    /// <summary>
    /// TraySort 1 sorts by the first volume's root, 2 by its name, and anything else by display
    /// name. Devices without volumes get "", so they come first in ascending order. The name
    /// tie-break is always ascending, even when TrayDescending is set.
    /// </summary>
    Device[] SortTrayDevices(IEnumerable<Device> devices)
    {
        string Key(Device device) => model.Preferences.TraySort switch
        {
            1 => device.Volumes.FirstOrDefault()?.Root ?? "",
            2 => device.Volumes.FirstOrDefault()?.Name ?? "",
            _ => DeviceName(device),
        };
        var ordered = model.Preferences.TrayDescending
            ? devices.OrderByDescending(Key, StringComparer.CurrentCultureIgnoreCase)
            : devices.OrderBy(Key, StringComparer.CurrentCultureIgnoreCase);
        return ordered.ThenBy(DeviceName, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Builds one device card. With names turned off, the title joins each volume's root and name.
    /// For example, "E:\" with "DATA" and "F:\" with no name give "E:\ DATA · F:\". When nothing is
    /// left, a generic title is used.
    /// </summary>
    QuickEntry DeviceCard(Device device)
    {
        var preferences = model.For(device);
        var name = DeviceName(device);
        var quick = new DeviceQuickActions { owner = this, device = device, preferences = preferences, name = name };
        var title = model.Preferences.ShowTrayDeviceNames
            ? name
            : string.Join(" · ", device.Volumes.Select(volume => (volume.Root + " " + volume.Name).Trim()));
        if (title.Length == 0)
            title = "Dispositivo extraíble";
        var actions = new List<QuickAction>();
        if (preferences.Portable.Length > 0)
            actions.Add(new("Abrir aplicación portable de " + name, "▷", quick.LaunchDevice));
        actions.Add(new("Propiedades de " + name, "⋯", quick.OpenSettings));
        actions.Add(new("Ocultar " + name + " del menú", "view", quick.ToggleTray, true));
        // Volumes are listed inline only when ShowTrayVolumes is on. Otherwise a single
        // open-a-volume action stands in, if the device has volumes.
        if (!model.Preferences.ShowTrayVolumes && device.Volumes.Length != 0)
            actions.Add(new("Abrir un volumen de " + name, "↗", quick.BrowseDevice));
        if (device.EjectId.Length > 0)
            actions.Add(new("Expulsar " + name, "⏏", quick.Eject, false, false, true));
        var volumeItems = device.Volumes.Select(quick.DescribeVolume).ToArray();
        return new QuickEntry(title, device.Summary, Dashboard.DeviceSymbol(device, preferences), actions.ToArray(),
            model.Preferences.ShowTrayVolumes ? volumeItems : [],
            true, DeviceIcon.Decode(preferences.IconImage));
    }

    /// <summary>
    /// UNC paths compare case-insensitively. A profile with an empty letter matches a mapping on
    /// any letter.
    /// </summary>
    static bool Matches(Profile profile, Mapping mapping) =>
        profile.Unc.Equals(mapping.Unc, StringComparison.OrdinalIgnoreCase) &&
        (profile.Letter == mapping.Letter || profile.Letter.Length == 0);

    /// <summary>
    /// Active mappings offer open and disconnect. Inactive ones offer reconnect through the
    /// matching tray profile, or a profile built from the mapping with an empty Guid. The with
    /// expression forces the mapping's letter and sets Restore from Persistent.
    /// </summary>
    QuickEntry NetworkCard(Mapping mapping)
    {
        var profile = model.Profiles.FirstOrDefault(item => item.ShowInTray && Matches(item, mapping));
        var actions = mapping.Active
            ? new[]
            {
                new QuickAction("Abrir " + mapping.Letter, "↗", () => RunQuick(() => OpenAsync(MappingPath(mapping)))),
                new QuickAction("Desconectar " + mapping.Letter, "×",
                    () => RunQuick(() => Disconnect(mapping, false), true, "Desconectando " + mapping.Letter + "…")),
            }
            : new[]
            {
                new QuickAction("Reconectar " + mapping.Letter, "↶",
                    () => RunQuick(() => Connect((profile ?? new Profile(Guid.Empty, mapping.Letter, mapping.Unc,
                        mapping.Letter, "", mapping.Persistent)) with { Letter = mapping.Letter, Restore = mapping.Persistent },
                        null), true, "Conectando " + mapping.Letter + "…")),
            };
        return new QuickEntry(mapping.Letter + (profile == null ? "" : "  " + profile.Name),
            (profile?.Status ?? mapping.Status) + " · " + mapping.Unc, "⌘", actions, [], false, null);
    }

    /// <summary>
    /// Closes the panel and shows the main window. With a device id it switches to the first tab
    /// and clears the search so the device is not filtered out, then selects the device and
    /// optional volume by Id. viewAction runs last, so it can override this navigation.
    /// </summary>
    void OpenQuickDestination(string? device = null, string? volume = null, Action? viewAction = null)
    {
        quickPanel?.Close();
        ShowPanel();
        if (device != null)
        {
            Navigation.SelectedIndex = 0;
            Search.Clear();
            Devices.SelectedItem = model.Devices.FirstOrDefault(item => item.Id == device);
            if (volume != null)
                Volumes.SelectedItem = model.Volumes.FirstOrDefault(item => item.Id == volume);
        }

        viewAction?.Invoke();
    }

    /// <summary>
    /// Drops a click silently while another quick operation is running. Without report the panel
    /// closes first. When operations reports a count of zero, the panel shows a waiting message
    /// instead of the activity.
    /// </summary>
    async void RunQuick(Func<Task> action, bool report = false, string activity = "Procesando…")
    {
        if (quickBusy)
            return;
        // Snapshot of the notice version. If a device notice appears while the action runs, the
        // version changes and the tray notice below is skipped.
        var noticeVersion = deviceNoticeVersion;
        if (!report)
            quickPanel?.Close();
        quickBusy = true;
        var busy = operations.CurrentCount == 0;
        quickPanel?.SetOperation(busy ? "En espera de que termine la operación anterior…" : activity, true);
        try { await Run(async () => { if (report) { model.Status = activity; quickPanel?.SetOperation(activity, true); } await action(); }); }
        finally
        {
            quickBusy = false;
            quickPanel?.SetOperation(report ? model.Status : null);
            // The tray notice appears only when the panel is closed, the window is hidden, the
            // tray is visible and the preference is on. Its duration is clamped to 1–30 seconds
            // and converted to milliseconds, so 0 gives 1000 and 45 gives 30000.
            if (report && noticeVersion == deviceNoticeVersion && quickPanel == null && !IsVisible && tray.Visible && model.Preferences.ShowOperationNotifications)
                ShowTrayNotice(Math.Clamp(model.Preferences.NotificationSeconds, 1, 30) * 1000, "USB Extracción segura", model.Status, Forms.ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Records the USB port so the device can be reactivated later. If capture fails with an I/O or
    /// Win32 error, a device that looks like USB (USB bus or known parent ids) still gets a record
    /// with no port and a replug hint. Any other device gets null.
    /// </summary>
    static EjectedUsb? CaptureRecovery(Device device)
    {
        try { return new EjectedUsb(device, UsbPortRecovery.Capture(device)); }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception)
        {
            var usb = device.Bus.Equals("USB", StringComparison.OrdinalIgnoreCase) ||
                UsbPortRecovery.Topology(device.Id).ParentIds.Length > 0;
            return usb ? new EjectedUsb(device, null, exception.Message + " Desconecta y vuelve a conectar el dispositivo.") : null;
        }
    }

    /// <summary>
    /// First pass, over a copy so entries can be removed: a device missing from the inventory is
    /// marked SeenAbsent. A device that returns after that with a mounted volume is dropped.
    /// </summary>
    async Task ReconcileEjectedDevices()
    {
        foreach (var record in ejectedDevices.Values.ToArray())
        {
            var current = model.Inventory.FirstOrDefault(item => item.Id == record.Device.Id);
            if (current == null)
                record.SeenAbsent = true;
            else if (record.SeenAbsent && MountedVolumes(current).Length > 0)
                ejectedDevices.Remove(record.Device.Id);
        }
        var candidates = ejectedDevices.Values.Where(item => item.Port != null).ToArray();
        // Only records with a port are checked, on a background thread. Records whose port reports
        // Removed are dropped and also filtered out of the inventory.
        var checks = await Task.Run(() => candidates.Select(item => (Record: item,
            Presence: UsbPortRecovery.CheckPresence(item.Port!))).ToArray());
        foreach (var check in checks)
            if (check.Presence == UsbPortPresence.Removed)
                ejectedDevices.Remove(check.Record.Device.Id);
        var removedIds = checks.Where(entry => entry.Presence == UsbPortPresence.Removed).Select(entry => entry.Record.Device.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removedIds.Count > 0)
            model.Inventory = model.Inventory.Where(device => !removedIds.Contains(device.Id)).ToArray();
        // Only Present records count as recoverable. Records with any other presence result stay
        // in ejectedDevices and PendingRecoveryIds but are not offered for reconnect.
        recoverableDevices = checks.Where(entry => entry.Presence == UsbPortPresence.Present).Select(entry => entry.Record).ToArray();
        model.PendingRecoveryIds.Clear();
        model.PendingRecoveryIds.UnionWith(ejectedDevices.Keys);
        // Ejected entries are copies with an empty EjectId, carrying the record's status as
        // RecoveryStatus.
        model.Ejected = recoverableDevices.Select(item => item.Device with
        {
            EjectId = "",
            RecoveryStatus = item.Status,
        }).ToArray();
        if (recoverableDevices.Length > 0)
            recoveryPresenceTimer.Start();
        else
            recoveryPresenceTimer.Stop();
    }

    /// <summary>
    /// The timer is stopped first so ticks cannot overlap during the await. ReconcileEjectedDevices
    /// restarts it while recoverable devices remain. UI refresh happens only when the recoverable
    /// list changed, keeping the selected device by id or falling back to the first.
    /// </summary>
    async void RecoveryPresenceTick(object? sender, EventArgs args)
    {
        recoveryPresenceTimer.Stop();
        await Run(async () =>
        {
            if (exiting)
                return;
            var previous = recoverableDevices;
            await ReconcileEjectedDevices();
            if (previous.SequenceEqual(recoverableDevices))
                return;
            var selected = SelectedDevice?.Id;
            model.Filter();
            Devices.SelectedItem = model.Devices.FirstOrDefault(device => device.Id == selected) ??
                model.Devices.FirstOrDefault();
            UpdateTray();
        });
    }

    /// <summary>
    /// A volume counts as mounted when its size is positive and it has at least one mount path.
    /// </summary>
    static Volume[] MountedVolumes(Device device) =>
        device.Volumes.Where(volume => volume.Size > 0 && volume.MountPaths.Length > 0).ToArray();
}
