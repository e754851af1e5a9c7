/*
 * Nested helpers of the main window for editing a volume's label, letter and mount points, running
 * quick actions for a device, waiting for an ejected USB device to come back, reporting progress
 * and ejecting a device. VolumeProperties keeps unapplied letter and preference choices per volume
 * Id and pushes every change through UpdateVolume. UpdateVolume holds the window's operations
 * semaphore, runs the change, refreshes the inventory and selects the refreshed copy of the volume
 * again. DeviceQuickActions routes each action through the owner's RunQuick or
 * OpenQuickDestination. EjectDevice confirms multi-volume devices, retries through the blocker
 * dialog and records recovery data for PortReturnWatch-style return checks.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace Puerto;

public partial class MainWindow : Window
{
    private sealed partial class VolumeProperties
    {
        internal void RefreshLetterStatus(Volume volume)
        {
            // The status weighs the volume's requested letter against reserved letters and letters
            // already taken, counting both present drives and the model's mappings as taken.
            letterStatus.Text = DescribeVolumeLetters(volume, RequestedLetter(volume), owner.model.Preferences.Reserved,
                DriveInfo.GetDrives().Select(drive => drive.Name)
                    .Concat(owner.model.Mappings.Select(mapping => mapping.Letter)));
        }

        /// <summary>
        /// Protected volumes are rejected before the semaphore is taken, so read-only volumes never
        /// block other operations.
        /// </summary>
        internal async Task UpdateVolume(Func<Volume, Task> action)
        {
            Volume volume = CurrentVolume();
            if (volume.Protected) throw new IOException("Este volumen se muestra en modo de consulta.");
            // The Id is captured up front because the Volume object is replaced by a new inventory
            // copy after the refresh.
            string id = volume.Id;
            await owner.operations.WaitAsync();
            try
            {
                await action(volume);
                await owner.Refresh();
                // The lookup is case-insensitive; if the volume vanished, this throws and the
                // choices list and selection stay as they were.
                if (owner.model.Inventory.SelectMany(d => d.Volumes)
                    .FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) is not { } refreshed)
                    throw new IOException("El volumen ya no aparece en el inventario.");
                // The refreshed volume replaces the old one at the same position, and
                // Items.Refresh makes the selector re-read it, since replacing a list entry raises
                // no change notification.
                int index = choices.FindIndex(x => x.Id == id);
                choices[index] = refreshed;
                selector.Items.Refresh();
                selector.SelectedIndex = index;
                ShowSelectedVolume();
            }
            finally { owner.operations.Release(); }
        }

        internal void ShowSelectedVolume()
        {
            if (selector.SelectedItem is not Volume v) return;
            info.Text = $"{v.FileSystem} · {v.Capacity}\n{v.Id}";
            label.Text = v.Name;
            string? requested = RequestedLetter(v);
            RefreshLetterStatus(v);
            // While this flag is set, PreferredClick and LetterSelectionChanged return early, so
            // filling the controls below does not record pending choices; finally clears it even
            // on failure.
            updatingFields = true;
            try
            {
                // A root such as "e:\" becomes "E:"; folder-only volumes get null.
                string? current = VolumeInventory.IsLetter(v.Root) ? v.Root[..2].ToUpperInvariant() : null;
                letter.ItemsSource = DriveLetterChoices(current, owner.model.Preferences.Reserved,
                    DriveInfo.GetDrives().Select(drive => drive.Name)
                        .Concat(owner.model.Mappings.Select(mapping => mapping.Letter)));
                // An unapplied pending letter takes priority over the letter the volume currently
                // has.
                letter.SelectedItem = pendingLetters.GetValueOrDefault(v.Id) ?? current;
                preferred.IsChecked = requested != null;
                letter.IsEnabled = !v.Protected;
                // The checkbox is usable only when there is a requested letter or a letter is
                // selected.
                preferred.IsEnabled = !v.Protected && (requested != null || letter.SelectedItem is string);
            }
            finally { updatingFields = false; }
            mounts.ItemsSource = v.MountPaths;
            // The first mount path is preselected; -1 leaves the list empty of selection.
            mounts.SelectedIndex = v.MountPaths.Length > 0 ? 0 : -1;
        }

        internal void SelectorSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            ShowSelectedVolume();
        }

        internal void PreferredClick(object sender, RoutedEventArgs args)
        {
            if (updatingFields || selector.SelectedItem is not Volume v || v.Protected) return;
            // Checked stores the selected letter, falling back to the requested one; unchecked
            // stores a null entry for the volume.
            pendingPreferences[v.Id] = preferred.IsChecked == true
                ? letter.SelectedItem as string ?? RequestedLetter(v)
                : null!;
            RefreshLetterStatus(v);
        }

        internal void LetterSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // SelectionChanged is a routed event, so events whose source is not the letter box are
            // ignored.
            if (updatingFields || !ReferenceEquals(args.Source, letter)
                || selector.SelectedItem is not Volume v || v.Protected
                || letter.SelectedItem is not string selected) return;
            // Choosing the letter the volume already has, e.g. "e:" for root "E:\", drops the
            // pending change instead of storing it.
            if (StringComparer.OrdinalIgnoreCase.Equals(selected, v.Root.TrimEnd('\\')))
                pendingLetters.Remove(v.Id);
            else
                pendingLetters[v.Id] = selected;
            preferred.IsEnabled = true;
            // With the checkbox on, the stored preference is updated to follow the newly chosen
            // letter.
            if (preferred.IsChecked == true) PreferredClick(letter, args);
        }

        internal bool IsSelected(Volume v) => v.Id == selected.Id;

        internal Task ChangeLabel()
        {
            // The text is read here on the UI thread, before the rename moves to a background
            // task.
            string value = label.Text;
            return UpdateVolume(volume => Task.Run(() => Storage.RenameVolume(volume, value)));
        }

        internal async Task Browse()
        {
            using FolderBrowserDialog folder = new() { Description = "Selecciona una carpeta NTFS vacía" };
            if (folder.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            await UpdateVolume(volume => owner.MountWithConsent(volume, folder.SelectedPath, false));
        }

        internal async Task RemoveMount()
        {
            if (mounts.SelectedItem is not string path)
                throw new ArgumentException("Selecciona un punto de montaje.");
            // No is the default button, so only an explicit Yes removes the mount.
            if (ThemedMessage.Show(form, $"¿Quitar {path}? Podría dejar de estar accesible desde esa ruta.",
                form.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No,
                "_Sí", "_No")
                != MessageBoxResult.Yes)
                return;
            await UpdateVolume(async volume =>
            {
                await Task.Run(() => Storage.RemoveMount(volume, path));
                // Removing a letter mount such as "F:\" compares "F:" with the saved preference; a
                // match is removed and saved so the volume stops requesting that letter.
                if (VolumeInventory.IsLetter(path)
                    && owner.model.Preferences.PreferredLetters.GetValueOrDefault(volume.Id) == path[..2])
                {
                    owner.model.Preferences.PreferredLetters.Remove(volume.Id);
                    owner.Save();
                }
                // A pending preference for the same letter is dropped too, so it is not reapplied.
                if (VolumeInventory.IsLetter(path)
                    && pendingPreferences.GetValueOrDefault(volume.Id) == path[..2])
                    pendingPreferences.Remove(volume.Id);
            });
        }

        internal Task OpenSelected() => OpenAsync(CurrentVolume().Root);
    }

    private sealed class DeviceQuickActions
    {
        public MainWindow owner = null!;
        public Device device = null!;
        public DevicePreferences preferences = null!;
        public string name = "";

        internal void LaunchDevice()
        {
            // Launch runs on the thread pool so the window stays responsive.
            owner.RunQuick(() => Task.Run(() => MainWindow.Launch(device, preferences.Portable, false, false)),
                false, "Procesando…");
        }

        internal void OpenSettings()
        {
            owner.OpenQuickDestination(device.Id, null, () => owner.DeviceSettingsClick(owner, new RoutedEventArgs()));
        }

        internal void ToggleTray()
        {
            owner.ChangeTrayVisibility(device);
        }

        internal void BrowseDevice()
        {
            owner.OpenQuickDestination(device.Id, null, () => owner.BrowseDeviceClick(owner, new RoutedEventArgs()));
        }

        internal void Eject()
        {
            // When confirmation is on, OpenQuickDestination is called with no follow-up action
            // before asking; declining returns without ejecting.
            if (owner.model.Preferences.ConfirmTrayEject)
            {
                owner.OpenQuickDestination(device.Id, null, null);
                if (!owner.Confirm($"¿Expulsar {name}?")) return;
            }
            owner.RunQuick(() => owner.EjectMany([device]), true, $"Expulsando {name}…");
        }

        internal QuickVolume DescribeVolume(Volume volume)
        {
            string preferredLetter = owner.model.Preferences.PreferredLetters.GetValueOrDefault(volume.Id) ?? "";
            // With preference "G:", root "G:\" gives "Preferida G:", root "H:\" gives "Solicitada
            // G:", and no preference gives an empty note.
            string letterNote = preferredLetter.Length == 0
                ? ""
                : volume.Root.StartsWith(preferredLetter, StringComparison.OrdinalIgnoreCase)
                    ? "Preferida " + preferredLetter
                    : "Solicitada " + preferredLetter;
            string title = (volume.Root + " " + volume.Name).Trim();
            // Size is in bytes divided by 2^30, so 32212254720 shows as "30.0 GiB" (number format
            // follows the current culture).
            return new QuickVolume(title, $"{volume.Size / 1073741824d:N1} GiB", volume.Used, letterNote,
                new QuickAction("Abrir " + title, "↗",
                    () => owner.RunQuick(() => OpenAsync(volume.Root), false, "Procesando…"), false, false, false),
                new QuickAction("Probar velocidad de " + title, "◴",
                    () => owner.OpenQuickDestination(device.Id, volume.Id, TestSpeed), false, false, false));
        }

        internal void TestSpeed()
        {
            owner.SpeedClick(owner, new RoutedEventArgs());
        }
    }

    private sealed class PortReturnWatch
    {
        public UsbPortIdentity port = null!;
        public EjectedUsb @record = null!;

        internal async Task<(bool, Volume[])> WaitForVolumes()
        {
            // Polls every 500 ms for at most 25 seconds.
            Stopwatch timer = Stopwatch.StartNew();
            bool seen = false;
            Volume[] available = [];
            while (timer.Elapsed < TimeSpan.FromSeconds(25))
            {
                Device[] returned = Storage.List()
                    .Where(candidate => UsbPortRecovery.MatchesReturnedDevice(candidate, port))
                    .ToArray();
                // Once a matching device appears or CM_Locate_DevNode finds the port's physical id
                // (0 is CR_SUCCESS), seen stays true for later rounds.
                seen = seen || returned.Length != 0
                    || DeviceControl.CM_Locate_DevNode(out uint _, port.PhysicalId, 0u) == 0;
                // Only current mounted volumes count, deduplicated by Id ignoring case.
                available = returned.SelectMany(MountedVolumes).Where(Storage.Current)
                    .DistinctBy(volume => volume.Id, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The wait ends early only when every volume recorded at ejection is back;
                // otherwise the last round's partial result is returned after the timeout.
                if (available.Length != 0
                    && @record.Device.Volumes.All(known =>
                        available.Any(volume => StringComparer.OrdinalIgnoreCase.Equals(known.Id, volume.Id))))
                    break;
                await Task.Delay(500);
            }
            return (seen, available);
        }
    }

    private sealed class OperationProgress
    {
        public CancellationToken cancellation;
        public UpdateOperationWindow animation = null!;

        internal void ReportPercent(int? percent)
        {
            // Reports arriving after cancellation are dropped so the animation stops changing.
            if (cancellation.IsCancellationRequested) return;
            animation.Percent(percent);
        }
    }

    private async Task<string> EjectDevice(Device device)
    {
        DeviceEjection ejection = new() { device = device, owner = this };
        // The current target is recomputed on the thread pool, and the ejection works on that
        // fresh device.
        ejection.device = await Task.Run(ejection.CurrentTarget);
        // Devices with more than one volume need an explicit Yes; declining throws
        // OperationCanceledException.
        if (ejection.device.Volumes.Length > 1
            && ThemedMessage.Show(this,
                "Estos volúmenes se desconectarán juntos:\n"
                    + string.Join("\n", ejection.device.Volumes.Select(volume => volume.Display)),
                ejection.device.Name, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                "_Sí", "_No")
                != MessageBoxResult.Yes)
            throw new OperationCanceledException("Expulsión cancelada.");
        // Recovery state is cleared before ejecting, so only what this ejection records is kept
        // below.
        ejection.recovery = null;
        ejection.recoveryChecked = false;
        string message;
        try
        {
            message = await ejection.EjectAsync();
        }
        catch (EjectBlockedException blocked)
        {
            // The blocker dialog gets EjectAsync to retry with; a null result rethrows the
            // original exception with its stack.
            string? retried = ShowEjectBlockers(ejection.device, blocked, ejection.EjectAsync);
            if (retried == null) throw;
            message = retried;
        }
        // Recovery data is kept per device Id, replacing any earlier entry for that device.
        if (ejection.recovery != null)
            ejectedDevices[ejection.device.Id] = ejection.recovery;
        return message;
    }
}
