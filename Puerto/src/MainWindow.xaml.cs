/*
 * Lists removable storage devices and network drive mappings in the main window, keeps them
 * current, and builds the tray icon's menu and the enabled state of each button. Refresh starts
 * the storage and network listings in parallel, swaps in the new inventory, queues USB change
 * notices and runs on-connect actions for newly seen devices, moves volumes to their preferred
 * letters, and then restores the selections and rebuilds the tray. UpdateTray builds a fresh
 * context menu on each call and disposes the previous one only after the new one is attached.
 * Every eject path goes through EjectMany, which runs the before and after actions around each
 * eject and then calls Refresh. The selection-changed handlers only toggle controls, based on the
 * selected device, volume, profile or mapping.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
namespace Puerto;
public partial class MainWindow : Window
{
	private async Task Refresh()
	{
		// The tray shows the scanning state for the whole refresh, and UpdateTray sets the final
		// badge at the end.
		SetTrayState(TrayState.Scanning);

		var prefs = model.Preferences;
		// Both listings start before any await, so they run at the same time. The network result
		// is only awaited in the second try block, so a storage failure does not stop the mappings
		// from refreshing.
		var storage = Task.Run(() => Storage.List(prefs.ShowAllStorage, prefs.ShowUsbPeripherals));
		var network = Task.Run(Network.List);
		// Errors from every stage are gathered here instead of ending the refresh, and if there
		// are any they replace the summary status line.
		var messages = new List<string>();
		try
		{
			// The selected Ids are read before the inventory and lists are replaced, so the same
			// device and volume can be selected again after Filter rebuilds them.
			var selected = SelectedDevice?.Id;
			var volumeSelected = SelectedVolume?.Id;
			var previous = model.Inventory;
			// These are the Ids from the previous inventory, compared without regard to case, and
			// the loop below uses them to spot devices that have just been connected.
			var priorIds = previous.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
			var devices = await storage;
			model.Inventory = devices;
			// On the first scan every device would look new, so no notices are queued and no
			// OnConnect actions run until initialInventory is cleared below.
			if (!initialInventory)
				foreach (var (device, change) in UsbChanges(previous, devices, confirmedUsbEjections))
					QueueDeviceNotice(device, change);
			// This prunes both sets down to Ids that are still present. A volume that is removed
			// and inserted again therefore drops out of attemptedLetters and gets one more try at
			// its preferred letter.
			confirmedUsbEjections.IntersectWith(devices.Select(device => device.Id));
			attemptedLetters.IntersectWith(model.Inventory.SelectMany(d => d.Volumes).Select(v => v.Id));
			foreach (var device in model.Inventory)
			{
				// OnConnect runs only when all of these hold: the device is not inventory-only, it
				// is not the first scan, the device was absent before, and Automation is on. A
				// failing launch adds a message and the loop goes on.
				if (!device.InventoryOnly && !initialInventory && !priorIds.Contains(device.Id) && model.Preferences.Automation)
					try { Launch(device, model.For(device).OnConnect); }
					catch (Exception ex) { messages.Add(ex.Message); }
				// A volume is remounted only if it is not protected, has a preferred letter and
				// does not already sit at that letter. attemptedLetters.Add comes last, so the Id
				// is recorded only when the other checks pass, and each volume is tried once until
				// it leaves or RefreshClick clears the set. After a successful mount, Stop
				// followed by Start restarts hardwareDelay.
				foreach (var volume in device.Volumes)
					if (!volume.Protected && model.Preferences.PreferredLetters.TryGetValue(volume.Id, out var letter)
						&& !volume.Root.StartsWith(letter, StringComparison.OrdinalIgnoreCase)
						&& attemptedLetters.Add(volume.Id))
						try { await Task.Run(() => Storage.Mount(volume, letter, reserved: model.Preferences.Reserved)); hardwareDelay.Stop(); hardwareDelay.Start(); }
						catch (Exception ex) { messages.Add($"{volume.Root} → {letter} {ex.Message}"); }
			}
			// The flag is cleared only after the loop, so the suppression covers every device in
			// the first scan.
			initialInventory = false;
			await ReconcileEjectedDevices();
			model.Filter();
			// If the previously selected device is gone, the first device is selected instead. The
			// volume selection is left as it is when the old volume Id is not found.
			Devices.SelectedItem = model.Devices.FirstOrDefault(d => d.Id == selected) ?? model.Devices.FirstOrDefault();
			if (volumeSelected != null)
				Volumes.SelectedItem = model.Volumes.FirstOrDefault(volume => volume.Id == volumeSelected) ?? Volumes.SelectedItem;
		}
		catch (Exception ex) { messages.Add(ex.Message); }
		try
		{
			var selectedMapping = SelectedMapping;
			// The network task is awaited here, so an exception from Network.List lands in this
			// block's catch.
			Dashboard.Replace(model.Mappings, await network);
			// Mappings are matched by letter and UNC because the objects in the list have been
			// replaced.
			if (selectedMapping != null)
				Mappings.SelectedItem = model.Mappings.FirstOrDefault(mapping =>
					mapping.Letter == selectedMapping.Letter && mapping.Unc == selectedMapping.Unc);
		}
		catch (Exception ex) { messages.Add(ex.Message); }
		UpdateProfileRows();
		RefreshPreferredLetters();
		UpdateTray();
		// The status shows the counts only when no stage added a message.
		model.Status = messages.Count == 0
			? $"{model.Inventory.Length} dispositivo(s) · {model.Mappings.Count} conexión(es) de red"
			: string.Join(Environment.NewLine, messages);
	}

	private void UpdateTray()
	{
		var hasRecovery = recoverableDevices.Length > 0;
		// The icon stays visible while the window is hidden, or when any of these apply: an
		// update, a recovery, a device shown in the tray, HideEmptyTray turned off, a tray
		// profile, or a tray mapping.
		tray.Visible = !IsVisible || availableUpdate != null || hasRecovery
			|| model.Inventory.Any(model.InTray) || !model.Preferences.HideEmptyTray
			|| model.Profiles.Any(profile => profile.ShowInTray)
			|| model.Mappings.Any(ShowMappingInTray);
		// Any device that is not inventory-only makes the badge Ready.
		SetTrayState(TrayBadges.ForInventory(model.Inventory, hasRecovery));
		UpdateQuickPanel();
		// The old menu stays attached until the new one is assigned, and it is disposed at the
		// very end, so the tray never holds a disposed strip.
		var oldMenu = tray.ContextMenuStrip;
		var colors = ThemePalette.Create(model.Preferences.Dark, model.Preferences.Accent, model.Preferences.BlackLime);
		menuRenderer = new TrayRenderer(colors);
		menu = new Forms.ContextMenuStrip { Renderer = menuRenderer, ShowImageMargin = true, Padding = new(4, 5, 4, 5) };
		// images and symbols point to the same dictionary. The Disposed handler closes over the
		// local variable, so disposing this menu frees its own bitmaps even after a later rebuild
		// has reassigned symbols.
		var images = symbols = new Dictionary<string, System.Drawing.Bitmap>(StringComparer.Ordinal);
		menu.Disposed += (_, _) => { foreach (var image in images.Values) image.Dispose(); images.Clear(); };
		MenuTitle("USB Extracción segura");
		if (availableUpdate is { } update)
		{
			MenuItem($"Descargar actualización {update.Version}", "download", async (_, _) => await DownloadAvailableUpdate());
			menu.Items.Add(new Forms.ToolStripSeparator());
		}
		MenuItem("Abrir administrador", "view", (_, _) => ShowPanel());
		MenuItem("Configuración", "settings", (_, _) => { Show(); WindowState = WindowState.Normal; Activate(); Navigation.SelectedIndex = 2; });
		MenuItem("Acerca de", "info", (_, _) => { ShowPanel(); ShowAbout(); });
		MenuItem("Exportar configuración…", "open", (_, _) => ExportClick(this, new RoutedEventArgs()));
		var visibleDevices = model.Inventory.Where(model.InTray).ToArray();
		// The "Dispositivos" heading appears only when there is at least one device or recovery to
		// list under it.
		if (visibleDevices.Length > 0 || recoverableDevices.Length > 0)
		{
			menu.Items.Add(new Forms.ToolStripSeparator());
			MenuTitle("Dispositivos");
		}
		foreach (var device in visibleDevices)
		{
			var settings = model.For(device);
			// A non-empty name set by the user wins over the hardware name.
			var item = MenuItem(settings.Name.Length > 0 ? settings.Name : device.Name, Dashboard.DeviceSymbol(device, settings), null, settings.IconImage);
			foreach (var volume in device.Volumes)
				item.DropDownItems.Add(MenuItem("Abrir " + volume.Root, "open", OpenVolumeHandler(volume), null));
			if (settings.Portable.Length > 0)
				item.DropDownItems.Add(MenuItem("Abrir portable", "play", async (_, _) => await Run(() => Task.Run(() => Launch(device, settings.Portable))), null));
			// The eject entry is added only for devices whose EjectId is not empty.
			if (device.EjectId != "")
				item.DropDownItems.Add(MenuItem("Expulsar", "eject", async (_, _) => await EjectMany([device]), null));
			TrayMenu(item);
			menu.Items.Add(item);
		}
		foreach (var recovery in recoverableDevices)
		{
			MenuItem("Reconectar " + DeviceName(recovery.Device), "return", ReactivateHandler(recovery));
		}
		if (model.Profiles.Any(profile => profile.ShowInTray))
		{
			menu.Items.Add(new Forms.ToolStripSeparator());
			MenuTitle("Red");
		}
		foreach (var profile in model.Profiles.Where(profile => profile.ShowInTray))
		{
			var item = MenuItem(profile.Name, "network", null, null);
			item.DropDownItems.Add(MenuItem("Conectar", "network", ConnectHandler(profile), null));
			foreach (var mapping in model.Mappings.Where(mapping => BelongsTo(mapping, profile)))
			{
				// Inactive mappings are skipped, and only mappings with a letter get a disconnect
				// entry.
				if (!mapping.Active)
					continue;
				item.DropDownItems.Add(MenuItem("Abrir " + mapping.Letter, "open", OpenMappingHandler(mapping), null));
				if (mapping.Letter.Length > 0)
					item.DropDownItems.Add(MenuItem("Desconectar " + mapping.Letter, "stop", DisconnectHandler(mapping), null));
			}
			TrayMenu(item);
			menu.Items.Add(item);
		}
		menu.Items.Add(new Forms.ToolStripSeparator());
		MenuItem("Salir", "power", (_, _) => Exit());
		tray.ContextMenuStrip = menu;
		oldMenu?.Dispose();
	}

	private void AboutClick(object sender, RoutedEventArgs e) => ShowAbout();

	private void ShowAbout() => Navigation.SelectedIndex = 3;

	private async void RefreshClick(object sender, RoutedEventArgs e)
	{
		// Clearing attemptedLetters makes a manual refresh try every preferred-letter mount again.
		attemptedLetters.Clear();
		await Run(Refresh);
	}

	private void DeviceChanged(object sender, RoutedEventArgs e)
	{
		var device = SelectedDevice;
		Dashboard.Replace(model.Volumes, device?.Volumes ?? []);
		// The first volume is selected, or -1 when the device has no volumes.
		Volumes.SelectedIndex = model.Volumes.Count > 0 ? 0 : -1;
		// A device counts as recovering when RecoveryStatus is not empty. Such a device can be
		// reactivated but cannot be ejected or opened for settings or technical details.
		var recovering = device?.RecoveryStatus is { Length: > 0 };
		ReactivateButton.Visibility = recovering
			? Visibility.Visible : Visibility.Collapsed;
		EjectButton.IsEnabled = !recovering && device?.EjectId is { Length: > 0 };
		DisableDevice.IsEnabled = device != null && DeviceControl.CanDisable(device);
		Technical.IsEnabled = DeviceSettings.IsEnabled = device != null && !recovering;
		ToggleVisibility.IsEnabled = device != null && !device.InventoryOnly;
		ToggleVisibility.Content = device != null && model.For(device).Hidden ? "Mostrar en el menú" : "Ocultar del menú";
		Portable.IsEnabled = device != null && !device.InventoryOnly && model.For(device).Portable.Length > 0;
		// VolumeChanged ignores its arguments, so it is called directly with nulls.
		VolumeChanged(null!, null!);
	}

	private void VolumeChanged(object sender, RoutedEventArgs e)
	{
		// This needs RecoveryStatus to be present and empty. With no device selected, or a null
		// status, the result is false.
		OpenVolume.IsEnabled = SelectedVolume != null && SelectedDevice?.RecoveryStatus is { Length: 0 };
		// A volume can be edited only if it can be opened, has a non-empty Id and is not
		// protected.
		var writable = OpenVolume.IsEnabled && SelectedVolume is { Id.Length: > 0 } selected && !selected.Protected;
		Folder.IsEnabled = Preferred.IsEnabled = Letter.IsEnabled = writable;
		Speed.IsEnabled = writable;
	}

	private void ProfileChanged(object sender, RoutedEventArgs e)
	{
		ConnectProfile.IsEnabled = EditProfile.IsEnabled = RemoveProfile.IsEnabled = ForgetPassword.IsEnabled = SelectedProfile != null;
	}

	private void MappingChanged(object sender, RoutedEventArgs e)
	{
		var mapping = SelectedMapping;
		OpenMapping.IsEnabled = mapping != null && mapping.Active;
		// A mapping without a letter (UNC only) can still be opened while active, but it cannot be
		// edited, disconnected, reconnected or removed.
		EditMapping.IsEnabled = mapping is { Letter.Length: > 0 };
		DisconnectMapping.IsEnabled = mapping is { Letter.Length: > 0, Active: true };
		ReconnectMapping.IsEnabled = mapping is { Letter.Length: > 0, Active: false };
		RemoveMapping.IsEnabled = mapping is { Letter.Length: > 0 };
	}

	/// <summary>
	/// UseShellExecute hands the path to the shell, so a folder or UNC path opens through the shell
	/// instead of being started as a program.
	/// </summary>
	private static Task OpenAsync(string path) => Task.Run(() => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
	/// <summary>
	/// For example, a letter "Z:" gives "Z:\", and an empty letter gives the UNC path.
	/// </summary>
	private static string MappingPath(Mapping mapping) => mapping.Letter.Length > 0 ? mapping.Letter + "\\" : mapping.Unc;

	private async void OpenClick(object sender, RoutedEventArgs e)
	{
		if (SelectedVolume is { } volume)
			await Run(() => OpenAsync(volume.Root));
	}

	private async void OpenMappingClick(object sender, RoutedEventArgs e)
	{
		if (SelectedMapping is { } mapping)
			await Run(() => OpenAsync(MappingPath(mapping)));
	}

	private async Task EjectMany(Device[] devices)
	{
		var output = new List<string>();
		var ejected = new List<Device>();
		// The quick panel is remembered at the start, and it is closed later only if it is still
		// the same panel after the awaits.
		var initiatingPanel = quickPanel;
		foreach (var device in devices)
		{
			model.Status = "Expulsando " + device.Name + "…";
			var settings = model.For(device);
			try
			{
				// If BeforeEject throws, the outer catch records the error and the device is not
				// ejected. An AfterEject failure is caught on its own, so the device still counts
				// as ejected.
				if (model.Preferences.Automation)
					await Task.Run(() => Launch(device, settings.BeforeEject, true, false));
				var message = await EjectDevice(device);
				output.Add(device.Name + " · " + message);
				ejected.Add(device);
				// The Id goes into confirmedUsbEjections, which the next Refresh passes to
				// UsbChanges.
				if (IsNotifiableUsb(device))
					confirmedUsbEjections.Add(device.Id);
				if (model.Preferences.Automation)
					try { await Task.Run(() => Launch(device, settings.AfterEject, false, true)); }
					catch (Exception ex) { output.Add(ex.Message); }
			}
			catch (Exception ex) { output.Add(device.Name + " · " + ex.Message); }
		}
		// Every device adds at least one line, so an empty output means the array was empty.
		var resultText = output.Count == 0 ? "No hay dispositivos elegibles." : string.Join(Environment.NewLine, output);
		// The panel closes only when every device was ejected. For example, with 2 of 3 ejected,
		// the panel shows the result text instead.
		if (devices.Length > 0 && ejected.Count == devices.Length)
		{
			if (ReferenceEquals(quickPanel, initiatingPanel))
				initiatingPanel?.Close();
		}
		else
			quickPanel?.SetOperation(resultText, true);
		foreach (var device in ejected)
			QueueDeviceNotice(device, UsbChange.Ejected);
		await Refresh();
		model.Status = resultText;
		// A dialog appears only when there are several lines and at least one is not a success.
		// For example, two devices with one failure gives 2 lines against 1 ejected, so the dialog
		// opens. A single failure shows only in the status.
		if (output.Count > 1 && output.Count > ejected.Count)
			ThemedMessage.Show(this, model.Status, "Resultado de expulsión");
	}

	private async void EjectClick(object sender, RoutedEventArgs e)
	{
		if (SelectedDevice is { } device)
			await Run(() => EjectMany([device]));
	}

	private async void AllClick(object sender, RoutedEventArgs e)
	{
		// Only devices that are not inventory-only and have an EjectId qualify. With none, the
		// confirmation is skipped and EjectMany reports that nothing was eligible.
		var devices = model.Inventory.Where(d => !d.InventoryOnly && d.EjectId.Length > 0).ToArray();
		if (devices.Length > 0 && !Confirm($"¿Expulsar {devices.Length} dispositivo(s)?"))
			return;
		await Run(() => EjectMany(devices));
	}

	private async void DisableClick(object sender, RoutedEventArgs e)
	{
		if (SelectedDevice is not { } d || !DeviceControl.CanDisable(d)
			|| !Confirm($"¿Deshabilitar {d.Name} en Windows? Guarda y cierra los archivos abiertos."))
			return;
		await Run(async () =>
		{
			// Prepare returns null when the device is gone, and that becomes an IOException.
			var recovery = DeviceControl.Prepare(d, true) ?? throw new IOException("El dispositivo ya no está disponible.");
			var result = await DeviceControl.RunPnp("/disable-device", recovery.NodeId);
			await Refresh();
			// This is set after Refresh so that Refresh's own status line does not overwrite the
			// restart notice.
			if (result == PnpResult.RestartRequired)
				model.Status = "Windows necesita reiniciarse para completar la deshabilitación.";
		});
	}

	private void TechnicalClick(object sender, RoutedEventArgs e)
	{
		if (SelectedDevice is not { } d)
			return;
		ThemedMessage.Show(this, $"{d.Id}\nBus {d.Bus}\nNodo de expulsión {d.EjectId}\n"
			 + string.Join("\n", d.Volumes.Select(v => v.Display + "\n" + v.Id)), "Información técnica");
	}

	private void DeviceSettingsClick(object sender, RoutedEventArgs e)
	{
		if (SelectedDevice is not { } device)
			return;
		var old = model.For(device);
		var form = new Editor(this, "Propiedades del dispositivo", true, model.Preferences.Dark);
		form.Section("Información");
		// The list row carries the user's name; the hardware name is read from the inventory.
		form.Note($"{model.Inventory.FirstOrDefault(item => item.Id == device.Id)?.Name ?? device.Name}\nConexión {device.Bus}\n{device.Id}");
		form.Note(device.EjectId.Length > 0 ? "Windows ofrece expulsión segura para este dispositivo." : "Windows no ofrece extracción segura para este dispositivo.");
		form.Section("Gestión");
		// AddVolumeProperties fills pendingPreferences and pendingLetters, and all three
		// dictionaries compare keys without regard to case.
		var edit = new DeviceEdit { owner = this, form = form, device = device, old = old, iconData = old.IconImage,
			pendingLetters = new(StringComparer.OrdinalIgnoreCase), appliedLetters = new(StringComparer.OrdinalIgnoreCase),
			pendingPreferences = new(StringComparer.OrdinalIgnoreCase) };
		edit.name = form.Text("Nombre", old.Name);
		edit.icon = form.Text("Icono (carácter)", old.Icon);
		edit.preview = new ContentControl { Height = 42, HorizontalContentAlignment = HorizontalAlignment.Left };
		form.Add("Vista previa del icono", edit.preview);
		edit.UpdatePreview();
		edit.icon.TextChanged += edit.IconChanged;
		form.Action("Examinar…", edit.BrowseIcon, true, false, true);
		form.Action("Restaurar icono predeterminado", edit.ResetIcon, true, false, true);
		var hide = edit.hide = form.Check("Ocultar de la bandeja", old.Hidden);
		// Inventory-only devices cannot be hidden and cannot have autorun paths.
		hide.IsEnabled = !device.InventoryOnly;
		form.Section("Autoejecución");
		form.Note("Las acciones se ejecutan si están habilitadas en Opciones.");
		var portable = edit.portable = form.Text("Portable (ruta relativa al primer volumen)", old.Portable);
		var connect = edit.connect = form.Text("Al conectar (ruta relativa)", old.OnConnect);
		var before = edit.before = form.Text("Antes de expulsar (ruta relativa)", old.BeforeEject);
		var after = edit.after = form.Text("Después de expulsar (ruta local absoluta)", old.AfterEject);
		portable.IsEnabled = connect.IsEnabled = before.IsEnabled = after.IsEnabled = !device.InventoryOnly;
		form.Section("Volúmenes");
		AddVolumeProperties(form, device, edit.pendingPreferences, edit.pendingLetters);
		form.Section("Cifrado");
		// Both TrueCrypt actions are enabled only when CryptoTool.Locate finds an installation.
		var hasTrueCrypt = CryptoTool.Locate() != null;
		form.Note(hasTrueCrypt ? "TrueCrypt está disponible en este equipo."
			: "TrueCrypt no está instalado en una ubicación compatible.");
		form.Action("Montar con TrueCrypt", edit.MountTrueCrypt, hasTrueCrypt, false, false);
		form.Action("Desmontar con TrueCrypt", edit.DismountTrueCrypt, hasTrueCrypt, false, false);
		form.SaveChanges = edit.SaveAsync;
		form.ShowDialog();
	}
}
