/*
 * Backs the options page of the main window: it validates the form, copies every control into the
 * shared model.Preferences object, saves it, and re-applies the tray, update schedule and hot
 * keys. It also exports and imports preferences as JSON, and launches the crypto tool to mount or
 * dismount a container. Applying options and importing both run inside Run and follow the same
 * order: Save, native tray, awaited Refresh, then a status line with ApplyHotKeys' text appended.
 */
namespace Puerto
{
    public partial class MainWindow
    {
        private static readonly Version InstalledVersion = Version.Parse(typeof(MainWindow).Assembly.GetName().Version!.ToString(3));
        /// <summary>
        /// ReadSettings reloads the stored preferences into the controls, which discards unsaved
        /// edits, and then the view returns to page 0.
        /// </summary>
        private void ResetOptionsClick(object sender, System.Windows.RoutedEventArgs e) { ReadSettings(); Navigation.SelectedIndex = 0; }
        /// <summary>
        /// Settings saves the options and stays on the page, while Accept saves them and then
        /// navigates back to page 0.
        /// </summary>
        private async void SettingsClick(object sender, System.Windows.RoutedEventArgs e) => await ApplyOptions(false);
        private async void AcceptOptionsClick(object sender, System.Windows.RoutedEventArgs e) => await ApplyOptions(true);
        private async Task ApplyOptions(bool close)
        {
            await Run(async () =>
            {
                // Validan los atajos configurables antes de escribir las preferencias,
                // así que un valor incorrecto no deja un estado a medio guardar.
                var keys = new[] { PanelKey.Text, EjectKey.Text, "", QuickKey.Text }.Select(k => k.Trim().ToUpperInvariant()).ToArray();
                // Empty shortcuts are allowed and skipped by both checks. Any other value must be
                // exactly one letter from A to Z, with no letter repeated. For example, "a" and
                // "A" both become "A" and fail the distinct check, and "AB" fails the length
                // check. Slot 2 is always empty and is never stored.
                if (keys.Any(key => key.Length > 0 && (key.Length != 1 || key[0]<'A' || key[0]>'Z')) || keys.Where(key => key.Length > 0).Distinct().Count()!=keys.Count(key => key.Length > 0))
                    throw new ArgumentException("Configura letras distintas de A a Z para los atajos.");
                // A null result from Normalize means the text is not a usable hex color.
                var accent = ThemePalette.Normalize(AccentHex.Text)
                    ?? throw new ArgumentException("Introduce un color hexadecimal válido.");
                // Values such as "0", "45" or "abc" are rejected, so the stored value always stays
                // within 1 to 30.
                if (!int.TryParse(NotificationSeconds.Text, out var notificationSeconds) || notificationSeconds < 1 || notificationSeconds > 30)
                    throw new ArgumentException("La duración de notificaciones debe ser de 1 a 30 segundos.");
                var p = model.Preferences;
                // The old value is compared before it is overwritten below, so the update check is
                // rescheduled only when this toggle actually changed.
                var scheduleUpdateChecks = p.CheckUpdatesAutomatically != (AutomaticUpdates.IsChecked==true);
                p.Dark = Dark.IsChecked == true;
                p.BlackLime = BlackLime.IsChecked == true;
                p.Accent = accent;
                p.Startup = Startup.IsChecked == true;
                p.MinimizeToTray = MinimizeTray.IsChecked == true;
                p.HideEmptyTray = HideTray.IsChecked == true;
                p.HideNativeTray = HideNativeTray.IsChecked == true;
                p.HideEmptyReaders = HideReaders.IsChecked == true;
                p.ShowAllStorage = ShowAllDrives.IsChecked == true;
                p.ShowUsbPeripherals = ShowUsbDevices.IsChecked == true;
                p.CompactTray = CompactQuick.IsChecked == true;
                p.ShowTrayCapacity = ShowCapacity.IsChecked == true;
                p.ShowTrayDeviceNames = ShowDeviceNames.IsChecked == true;
                p.ShowTrayVolumes = ShowVolumeRows.IsChecked == true;
                p.ShowTrayCount = ShowDeviceCount.IsChecked == true;
                p.TrayDescending = TrayDescending.IsChecked == true;
                // SelectedIndex is -1 when nothing is selected, and clamping turns that into 0.
                p.TraySort = Math.Max(0, TraySort.SelectedIndex);
                p.TrayIconSize = Math.Max(0, TrayIconSize.SelectedIndex);
                p.TrayLook = Math.Max(0, TrayLook.SelectedIndex);
                p.ShowOperationNotifications = OperationNotices.IsChecked == true;
                p.CheckUpdatesAutomatically = AutomaticUpdates.IsChecked == true;
                p.NotificationSeconds = notificationSeconds;
                p.ConfirmTrayEject = ConfirmQuickEject.IsChecked == true;
                p.Automation = Automation.IsChecked == true;
                p.Reminder = Reminder.IsChecked == true;
                p.PanelKey = keys[0];
                p.EjectKey = keys[1];
                p.QuickKey = keys[3];
                // Only letters D to Z are kept, in uppercase, with duplicates removed in
                // first-seen order. For example, "cdDx1" becomes "DX".
                p.Reserved = new string(Reserved.Text.ToUpperInvariant().Where(c => c >= 'D' && c <= 'Z').Distinct().ToArray());
                // Preferences are persisted before the tray and refresh steps, so a failure in
                // those steps still leaves the new settings on disk.
                Save();
                if (scheduleUpdateChecks) ScheduleUpdateCheck();
                NativeTrayStatus.Text = nativeTray.Apply(p.HideNativeTray);
                await Refresh();
                model.Status = "Configuración guardada." + ApplyHotKeys();
                if (close) Navigation.SelectedIndex = 0;
            });
        }
        private async void ExportClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var picker = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Configuración de USB Extracción segura|*.json",
                FileName = "USB-Extraccion-segura-configuracion.json"
            };
            // Export only runs if the dialog is confirmed, and it writes the whole preferences
            // object, profiles included.
            if (picker.ShowDialog(this) == true)
                await Run(() =>
                {
                    LocalStore.Save(model.Preferences, picker.FileName);
                    model.Status = "Configuración y perfiles guardados exportados.";
                    return Task.CompletedTask;
                });
        }
        // La importación revalida los perfiles recibidos antes de aplicarlos sobre la configuración actual.
        private async void ImportClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var picker = new Microsoft.Win32.OpenFileDialog { Filter = "Preferencias JSON|*.json" };
            // Nothing happens if the file dialog is cancelled or the replacement is declined.
            if (picker.ShowDialog(this) != true || !Confirm("¿Reemplazar las preferencias y los perfiles de la aplicación?")) return;
            await Run(async () =>
            {
                var imported = LocalStore.Load(picker.FileName);
                // An invalid imported accent falls back to Jade instead of failing the import.
                imported.Accent = ThemePalette.Normalize(imported.Accent) ?? ThemePalette.Jade;
                // ToList forces Network.Validate to run on every profile right away, so a bad
                // profile throws before model.Preferences is replaced.
                imported.Profiles = imported.Profiles.Select(Network.Validate).ToList();
                // Duplicate profile Ids abort the import while the current preferences are still
                // untouched.
                if (imported.Profiles.Select(p => p.Id).Distinct().Count() != imported.Profiles.Count)
                    throw new System.IO.InvalidDataException("Los identificadores de perfiles deben ser únicos.");
                // Imported automation is always switched off, and the local Startup choice is kept
                // rather than taken from the file.
                imported.Automation = false;
                imported.Startup = model.Preferences.Startup;
                model.Preferences = imported;
                Save();
                // Unlike the options form, import reschedules the update check unconditionally.
                ScheduleUpdateCheck();
                NativeTrayStatus.Text = nativeTray.Apply(imported.HideNativeTray);
                await Refresh();
                model.Status = "Preferencias importadas. Revisa las acciones antes de activar la automatización." + ApplyHotKeys();
            });
        }
        private async void MountCryptoClick(object sender, System.Windows.RoutedEventArgs e) => await Run(() => TrueCrypt(false));
        private async void DismountCryptoClick(object sender, System.Windows.RoutedEventArgs e) => await Run(() => TrueCrypt(true));
        /// <summary>
        /// When owner is given, it parents both dialogs in place of this window. The method does
        /// all its work synchronously and returns a completed task.
        /// </summary>
        private Task TrueCrypt(bool dismount, System.Windows.Window? owner = null)
        {
            var tool = CryptoTool.Locate() ?? throw new System.IO.IOException("TrueCrypt no está disponible.");
            string? container = null;
            if (!dismount)
            {
                var picker = new Microsoft.Win32.OpenFileDialog { Title = "Contenedor de TrueCrypt" };
                // Cancelling the container picker ends the method before the drive-letter prompt
                // appears. When dismounting, container stays null.
                if (picker.ShowDialog(owner ?? this) != true) return Task.CompletedTask;
                container = picker.FileName;
            }
            var editor = new Editor(owner ?? this, dismount ? "Desmontar con TrueCrypt" : "Montar con TrueCrypt", false);
            // The letter field is read only after the dialog closes, and its text is passed to
            // CryptoTool.Run as typed.
            var letter = editor.Text("Letra de unidad", "");
            if (editor.ShowDialog() == true)
            {
                CryptoTool.Run(tool, letter.Text, container);
                // The outcome of the tool is not checked, so the status only reports that it was
                // opened.
                model.Status = "Se abrió TrueCrypt. Comprueba el resultado allí.";
            }
            return Task.CompletedTask;
        }
    }
}
