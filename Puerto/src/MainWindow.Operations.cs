/*
 * Carries out the main window's user actions: it launches executables from a device volume or a
 * local path, changes drive letters and folder mounts, sets preferred letters, runs speed tests,
 * manages SMB profiles, mappings and credentials, and applies and saves settings. Click handlers
 * collect input through Editor dialogs and Confirm, then hand the work to Run, with blocking
 * system calls moved onto Task.Run. State is shared through model (preferences, profiles,
 * mappings, status) and the fields connectionNotices, attemptedLetters and speedTest. Save is the
 * common end step after settings change: it persists, syncs the logon Run key, reloads the
 * controls and refreshes the device list and tray.
 */
namespace Puerto;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Wf = System.Windows.Forms;

public partial class MainWindow
{
    /// <summary>
    /// Resolves configured to an .exe and starts it with the executable's folder as working
    /// directory. An empty setting does nothing. With external it must be an absolute local path;
    /// otherwise it is relative to the device's first volume. With wait, the program must exit with
    /// code 0 within 15 seconds.
    /// </summary>
    private static void Launch(Device device, string configured, bool wait = false, bool external = false)
    {
        if (configured.Length == 0)
        {
            return;
        }

        string path;
        if (external)
        {
            // For example "C:\tools\a.exe" passes, while "tools\a.exe" and "\\server\share\a.exe"
            // are rejected.
            if (!Path.IsPathFullyQualified(configured) || configured.StartsWith(@"\\", StringComparison.Ordinal))
            {
                throw new ArgumentException("Indica una ruta absoluta local para la acción posterior.");
            }
            path = Path.GetFullPath(configured);
        }
        else
        {
            Volume volume = device.Volumes.FirstOrDefault() ?? throw new IOException("El dispositivo carece de un volumen montado.");
            if (!Storage.Current(volume))
            {
                throw new IOException("La ruta ya no pertenece al volumen configurado.");
            }
            string root = volume.Root;
            if (Path.IsPathRooted(configured))
            {
                throw new ArgumentException("La ruta debe ser relativa.");
            }
            // GetFullPath joins the relative setting to the volume root and collapses "." and ".."
            // segments, so the prefix test below sees the final location.
            path = Path.GetFullPath(configured, root);
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("La ruta sale del volumen.");
            }
            // Walks from the target up toward the root and rejects any link or mount point on the
            // way. With root "E:\" and path "E:\apps\tool.exe", it checks "E:\apps\tool.exe" and
            // "E:\apps" and stops at "E:\", whose length equals the root's. GetAttributes throws
            // if an item does not exist, so a missing file fails here.
            for (string item = path; item.Length > Path.TrimEndingDirectorySeparator(root).Length; item = Path.GetDirectoryName(item) ?? root)
            {
                if (File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException("La ruta portable contiene un enlace o punto de montaje.");
                }
            }
        }
        if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Selecciona un ejecutable .exe.");
        }
        ProcessStartInfo start = new(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path)
        };
        using Process process = Process.Start(start) ?? throw new IOException("No se pudo abrir el programa.");
        // The short-circuit reads ExitCode only after the process has exited within the 15000 ms
        // limit.
        if (wait && (!process.WaitForExit(15000) || process.ExitCode != 0))
        {
            throw new IOException("El programa previo a la expulsión sigue en ejecución o terminó con error.");
        }
    }

    private async void PortableClick(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is { } device)
        {
            // Runs the device's Portable setting on the thread pool, with no waiting and as a
            // volume-relative path.
            await Run(() => Task.Run(() => Launch(device, model.For(device).Portable)));
        }
    }

    private async void LetterClick(object sender, RoutedEventArgs e)
    {
        if (SelectedVolume is not { Protected: false } volume)
        {
            return;
        }
        // current is the root's first two characters upper-cased, e.g. root "e:\" gives "E:", or
        // null when IsLetter rejects the root.
        string? current = VolumeInventory.IsLetter(volume.Root) ? volume.Root[..2].ToUpperInvariant() : null;
        Editor dialog = new(this, "Cambiar letra", false, false, "_Guardar");
        // Drive roots come as "E:\" and mapping letters as "E:". DriveLetterChoices trims the
        // backslash so both forms match.
        IEnumerable<string> assigned = DriveInfo.GetDrives()
            .Select(drive => drive.Name)
            .Concat(model.Mappings.Select(mapping => mapping.Letter));
        string[] choices = DriveLetterChoices(current, model.Preferences.Reserved, assigned);
        ComboBox letter = new() { ItemsSource = choices, SelectedItem = current };
        dialog.Add("Letra de unidad", letter);
        // The list holds only the current letter, so the dialog can offer nothing else.
        if (choices.All(choice => choice == current))
        {
            dialog.Note("No hay otras letras disponibles para este volumen.");
        }
        dialog.Loaded += (_, _) => letter.Focus();
        // Acts only when the dialog is accepted, a different letter is picked and the change is
        // confirmed.
        if (dialog.ShowDialog() == true && letter.SelectedItem is string target &&
            target != current &&
            Confirm(current is null ? $"¿Asignar {target} a este volumen?" : $"¿Cambiar la letra de {current} a {target}?"))
        {
            await Run(async () =>
            {
                await MountWithConsent(volume, target, replace: true);
                // A volume that already has a preferred letter gets it rewritten to the new letter
                // and saved. Volumes without one do not gain one.
                if (model.Preferences.PreferredLetters.ContainsKey(volume.Id))
                {
                    model.Preferences.PreferredLetters[volume.Id] = target;
                    LocalStore.Save(model.Preferences, LocalStore.Location);
                }
                await Refresh();
            });
        }
    }

    /// <summary>
    /// Returns "A:".."Z:" in order, keeping current even when it is occupied or reserved. Other
    /// letters must be D or later, absent from reserved (a string of letters, case-insensitive) and
    /// not occupied. Example: current "E:", reserved "XY", assigned {"C:\", "E:\", "Z:"} gives
    /// "D:", "E:", then "F:" through "W:". current is compared case-sensitively, so it must be
    /// upper case.
    /// </summary>
    internal static string[] DriveLetterChoices(
        string? current, string reserved, IEnumerable<string> assigned)
    {
        HashSet<string> occupied = assigned
            .Select(root => root.TrimEnd('\\'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Enumerable.Range('A', 26).Select(code => (char)code).Where(letter =>
            $"{letter}:" == current || (letter >= 'D'
            && !reserved.Contains(letter, StringComparison.OrdinalIgnoreCase)
            && !occupied.Contains($"{letter}:"))).Select(letter => $"{letter}:").ToArray();
    }

    private async void FolderClick(object sender, RoutedEventArgs e)
    {
        if (SelectedVolume is not { } volume)
        {
            return;
        }
        using Wf.FolderBrowserDialog dialog = new()
        {
            Description = "Selecciona una carpeta NTFS vacía"
        };
        if (dialog.ShowDialog() == Wf.DialogResult.OK)
        {
            await Run(async () =>
            {
                // replace is false, so the folder mount is added to the volume's existing paths
                // rather than replacing its letter.
                await MountWithConsent(volume, dialog.SelectedPath, replace: false);
                model.Status = $"Montado en {dialog.SelectedPath}.";
            });
        }
    }

    /// <summary>
    /// Tries the mount in-process first. Only Win32 errors 5 (access denied) and 1314 (privilege
    /// not held) lead to a retry through an elevated copy of this executable. Any other failure
    /// propagates from the first attempt.
    /// </summary>
    private async Task MountWithConsent(Volume volume, string target, bool replace)
    {
        // Read once so the in-process attempt and the elevated retry get the same reserved
        // letters.
        string reserved = model.Preferences.Reserved;
        bool denied = false;
        try
        {
            await Task.Run(() => Storage.Mount(volume, target, replace, reserved));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode is 5 or 1314)
        {
            denied = true;
        }
        if (denied)
        {
            ProcessStartInfo start = new(Environment.ProcessPath ??
                throw new IOException("No se encontró el ejecutable de Puerto."))
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // The order here is the order the --mount-local run receives. replace is passed as "1"
            // or "0".
            foreach (string argument in new[] { "--mount-local", volume.Id, volume.Root, target,
                replace ? "1" : "0", reserved })
            {
                start.ArgumentList.Add(argument);
            }
            try
            {
                using Process process = Process.Start(start) ?? throw new IOException("No se pudo iniciar el montaje elevado.");
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                {
                    // Turns the elevated run's exit code into a message: the restore-failure code,
                    // 2 for a changed or missing volume, 5 or 1314 for refusal even when elevated,
                    // and any other code as a generic failure.
                    throw new IOException(process.ExitCode switch
                    {
                        DriveLetterRestoreException.ExitCode => $"Windows no pudo asignar la nueva letra ni restaurar {volume.Root}. Actualiza el inventario para comprobar el volumen.",
                        2 => "El volumen cambió o ya no está conectado. Actualiza el inventario.",
                        5 or 1314 => "Windows denegó el cambio incluso con permisos de administrador.",
                        _ => $"Windows no realizó el cambio ({process.ExitCode}). Comprueba que la letra siga disponible."
                    });
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // 1223 is the cancelled error Windows raises when the elevation prompt is
                // declined.
                throw new IOException("Cambio cancelado. No se concedió el permiso de administrador.", ex);
            }
        }
    }

    private async void PreferredClick(object sender, RoutedEventArgs e)
    {
        if (SelectedVolume is not { } volume)
        {
            return;
        }
        Editor dialog = new(this, "Letra preferida", false, false, "_Guardar");
        TextBox input = dialog.Text("Letra entre D y Z. Deja vacío para borrar.", model.Preferences.PreferredLetters.GetValueOrDefault(volume.Id) ?? "");
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        await Run(async () =>
        {
            // Normalizes input, e.g. " e: " becomes "E". An empty result clears the preference.
            string value = input.Text.Trim().TrimEnd(':').ToUpperInvariant();
            // Accepts only one letter from D to Z. "DE", "C" and "1" are rejected, "Z" is
            // accepted.
            if (value.Length > 1 || (value.Length == 1 && (value[0] < 'D' || value[0] > 'Z')))
            {
                throw new ArgumentException("Introduce una letra entre D y Z.");
            }
            if (value.Length == 0)
            {
                model.Preferences.PreferredLetters.Remove(volume.Id);
            }
            else
            {
                // Declining returns from the Run callback before anything is saved.
                if (!Confirm($"¿Cambiar automáticamente {volume.Root} a {value}: cuando esté libre?"))
                {
                    return;
                }
                model.Preferences.PreferredLetters[volume.Id] = value + ":";
            }
            // The preference is saved before this volume's entry is removed from attemptedLetters
            // and the inventory is refreshed.
            Save();
            attemptedLetters.Remove(volume.Id);
            await Refresh();
        });
    }

    private async void SpeedClick(object sender, RoutedEventArgs e)
    {
        // A non-null speedTest means a test is already running, so a second click is ignored.
        if (SelectedVolume is not { } volume || speedTest is not null)
        {
            return;
        }
        using CancellationTokenSource cancellation = new();
        // The token source is created before this try and disposed only when the method ends. The
        // finally block clears speedTest first, so CancelClick never reaches a disposed source.
        try
        {
            speedTest = cancellation;
            CancelTest.Visibility = Visibility.Visible;
            await Run(() => Benchmark(volume, cancellation));
        }
        finally
        {
            speedTest = null;
            CancelTest.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing when no test is running, because speedTest is null then.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e) => speedTest?.Cancel();

    /// <summary>
    /// Shows "Conectando…" on the profile's row while connecting. On success the notice is removed.
    /// On failure the error message stays on the row and the exception is rethrown so Run can still
    /// report it. The rows are redrawn in both cases.
    /// </summary>
    private async Task Connect(Profile profile, string? password)
    {
        connectionNotices[profile.Id] = "Conectando…";
        UpdateProfileRows();
        try
        {
            await ConnectCore(profile, password);
            connectionNotices.Remove(profile.Id);
        }
        catch (Exception ex)
        {
            connectionNotices[profile.Id] = ex.Message;
            throw;
        }
        finally
        {
            UpdateProfileRows();
        }
    }

    /// <summary>
    /// Connects on the thread pool. A CredentialConflict whose mappings all have letters can be
    /// resolved by disconnecting those mappings and retrying once. Declining rethrows the original
    /// conflict.
    /// </summary>
    private async Task ConnectCore(Profile profile, string? password)
    {
        model.Status = $"Conectando con {profile.Unc}…";
        string letter;
        try
        {
            letter = await Task.Run(() => Network.Connect(profile, password, model.Preferences.Reserved));
        }
        catch (CredentialConflict conflict) when (conflict.Mappings.Length > 0 &&
            conflict.Mappings.All(mapping => mapping.Letter.Length > 0))
        {
            ShowPanel();
            if (!Confirm($"{conflict.Message}\n¿Desconectar temporalmente estas unidades y reintentar?"))
            {
                throw;
            }
            // Records each letter only after its disconnect succeeds, so the error message names
            // exactly what was dropped, e.g. "Letras desconectadas: F:, G:." or "ninguna".
            List<string> disconnected = [];
            try
            {
                foreach (Mapping mapping in conflict.Mappings)
                {
                    await Task.Run(() => Network.Disconnect(mapping, false));
                    disconnected.Add(mapping.Letter);
                }
                letter = await Task.Run(() => Network.Connect(profile, password, model.Preferences.Reserved));
            }
            catch (Exception error)
            {
                // Refreshes before wrapping the error so the list shows the drives that were just
                // disconnected.
                await Refresh();
                throw new IOException(
                    $"{error.Message} " +
                    $"Letras desconectadas: {(disconnected.Count == 0 ? "ninguna" : string.Join(", ", disconnected))}.",
                    error);
            }
        }
        await Refresh();
        model.Status = $"Conectada {letter} · {profile.Unc}";
    }

    /// <summary>
    /// forget true removes the mapping ("retirado"); false only disconnects it.
    /// </summary>
    private async Task Disconnect(Mapping mapping, bool forget)
    {
        await Task.Run(() => Network.Disconnect(mapping, forget));
        await Refresh();
        model.Status = forget ? $"Mapeo {mapping.Letter} retirado." : $"Conexión {mapping.Letter} desconectada.";
    }
    private async void NewClick(object sender, RoutedEventArgs e) => await Edit(null);
    private async void EditClick(object sender, RoutedEventArgs e)
    { if (SelectedProfile is { } profile) await Edit(profile); }

    /// <summary>
    /// Edits the profile that matches the mapping's UNC (case-insensitive) and either has the same
    /// letter or an automatic letter. Two or more matches stop with a status message. With no
    /// match, a new profile is made from the mapping, using its letter as the name.
    /// </summary>
    private async void EditMappingClick(object sender, RoutedEventArgs e)
    {
        if (SelectedMapping is not { Letter.Length: > 0 } mapping)
        {
            return;
        }
        Profile[] matches = model.Profiles.Where(profile => profile.Unc.Equals(mapping.Unc, StringComparison.OrdinalIgnoreCase) &&
            (profile.Letter == mapping.Letter || profile.Letter.Length == 0)).ToArray();
        if (matches.Length > 1)
        {
            model.Status = "Este mapeo coincide con varios perfiles. Selecciona el perfil que quieras editar.";
            return;
        }
        await Edit(matches.SingleOrDefault() ?? new Profile(
            Guid.NewGuid(), mapping.Letter, mapping.Unc, mapping.Letter, "", mapping.Persistent));
    }

    /// <summary>
    /// Builds the profile dialog and, on accept, validates the profile and either only checks the
    /// path or connects. The profile is stored only after those steps succeed.
    /// </summary>
    private async Task Edit(Profile? old)
    {
        Editor dialog = new(this, old is null ? "Nuevo perfil SMB" : "Editar perfil SMB", false, false, "_Guardar");
        TextBox name = dialog.Text("Nombre descriptivo", old?.Name ?? "");
        TextBox unc = dialog.Text("Ruta UNC", old?.Unc ?? "");
        // Occupied letters are kept as "E:". The profile's current letter stays in the list even
        // though its own mapping occupies it; reserved letters are left out.
        HashSet<string> occupied = DriveInfo.GetDrives().Select(drive => drive.Name[..2])
            .Concat(model.Mappings.Select(mapping => mapping.Letter))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string current = old?.Letter ?? "";
        // The list starts with "Automática", then offers the letters from D: to Z: that
        // LetterAvailable allows.
        ComboBox letter = new()
        {
            ItemsSource = (new[] { "Automática" })
            .Concat(Enumerable.Range('D', 'Z' - 'D' + 1).Select(code => $"{(char)code}:")
                .Where(candidate => LetterAvailable(candidate, current, occupied))).ToArray()
        };
        dialog.Add("Letra disponible", letter);
        letter.SelectedItem = current.Length > 0 ? current : "Automática";
        TextBox user = dialog.Text("Usuario opcional", old?.User ?? "");
        PasswordBox pass = dialog.Password("Contraseña (vacío para usar la guardada o la sesión)");
        CheckBox remember = dialog.Check("Recordar esta contraseña", false);
        CheckBox restore = dialog.Check("Restaurar al iniciar sesión", old?.Restore ?? true);
        CheckBox showInTray = dialog.Check("Mostrar en la bandeja", old?.ShowInTray ?? true);
        CheckBox forget = dialog.Check("Borrar la credencial guardada de este perfil", false);
        forget.IsEnabled = old is not null;
        CheckBox connect = dialog.Check("Conectar al guardar", true);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The password is copied and the box cleared at once. An empty entry becomes null, which
        // the field label describes as using the saved credential or the session.
        string? secret = pass.Password;
        pass.Clear();
        if (secret.Length == 0)
        {
            secret = null;
        }

        await Run(async () =>
        {
            // Checks that the share can be reached: it walks up to the nearest existing folder and
            // opens a handle with no access rights. Backup semantics are needed to open a
            // directory handle. For "\\srv\share\a\b" with a missing "b", it opens
            // "\\srv\share\a". If no level exists, it stops at "\\srv\share" and the open fails
            // with the network error.
            static void Probe(string candidate)
            {
                string folder = Path.GetFullPath(candidate);
                while (!Directory.Exists(folder) && Path.GetDirectoryName(folder) is { Length: > 0 } parent)
                {
                    folder = parent;
                }
                using SafeFileHandle handle = NativeMethods.CreateFile(folder, 0, NativeMethods.ReadWriteShare, 0,
                    NativeMethods.OpenExisting, NativeMethods.BackupSemantics, 0);
                // Read right after CreateFile, before any other call can overwrite the last error.
                int failure = Marshal.GetLastWin32Error();
                if (handle.IsInvalid)
                {
                    throw new Win32Exception(failure);
                }
            }
            // Keeps the old Id when editing. "Automática" is stored as an empty letter.
            Profile profile = new(old?.Id ?? Guid.NewGuid(), name.Text, unc.Text,
                letter.SelectedItem is "Automática" ? "" : (string)letter.SelectedItem, user.Text, restore.IsChecked == true)
            { ShowInTray = showInTray.IsChecked == true };
            // From here on the profile returned by Validate is used, and its UNC is what Probe
            // tests.
            profile = Network.Validate(profile);
            string normalized = profile.Unc;
            // Replaces any profile with the same Id and then saves. It runs only after the probe
            // or the network call has succeeded.
            void Apply()
            {
                model.Preferences.Profiles.RemoveAll(p => p.Id == profile.Id);
                model.Preferences.Profiles.Add(profile);
                Save();
            }
            // A credential that other profiles share cannot be forgotten. This is checked, and the
            // old credential deleted, before any network work, so a newly remembered password is
            // saved after it on every save path.
            if (forget.IsChecked == true && old is not null &&
                model.Profiles.Any(p => OtherWithCredential(p, old)))
            {
                throw new InvalidOperationException("Otros perfiles usan esta credencial compartida.");
            }
            if (forget.IsChecked == true && old?.Credential is { } credential)
            {
                await Task.Run(() => Credentials.Delete(credential));
            }
            // Without "Conectar al guardar", the path is only probed and the profile saved. There
            // is no refresh or status update.
            if (connect.IsChecked != true)
            {
                await Task.Run(() => Probe(normalized));
                Apply();
            }
            else
            {
                if (string.Equals(letter.SelectedItem as string, "Automática", StringComparison.Ordinal))
                {
                    await Task.Run(() =>
                    {
                        Probe(normalized);
                        Network.Connect(profile, secret, remember.IsChecked == true, model.Preferences.Reserved);
                    });
                }
                else
                {
                    string expected = (string)letter.SelectedItem;
                    profile = profile with { Letter = expected };
                    // When an existing profile keeps its letter and that letter is active on the
                    // same share, by live query or by model, only the logon is changed and the
                    // drive is not remapped. Single needs exactly one model mapping with that
                    // letter; otherwise it throws and Run reports the failure.
                    if (old is not null && string.Equals(letter.SelectedItem as string, current, StringComparison.Ordinal) &&
                        Mapping.Query(expected) is { } existing &&
                        existing.Active && model.Mappings.Single(m => m.Letter == expected) is var active &&
                        (existing.Unc.Equals(profile.Unc, StringComparison.OrdinalIgnoreCase) ||
                         active.Unc.Equals(profile.Unc, StringComparison.OrdinalIgnoreCase)))
                    {
                        await Task.Run(() =>
                        {
                            Probe(normalized);
                            Network.ChangeLogon(profile, secret, remember.IsChecked == true);
                        });
                    }
                    else
                    {
                        await Task.Run(() =>
                        {
                            Probe(normalized);
                            // Passes the mapping currently at the target letter, if any, and the
                            // old letter's mapping when MappedFrom ties it to this profile, so
                            // Network.Map can deal with both.
                            Network.Map(profile, secret, remember.IsChecked == true, Mapping.Query(expected),
                                model.Preferences.Reserved,
                                old is { Letter.Length: > 0 } && Mapping.Query(old.Letter) is { } previous
                                    && MappedFrom(previous, old) ? previous : null);
                        });
                    }
                }
                Apply();
                await Refresh();
                model.Status = $"Mapeo {letter.SelectedItem} guardado.";
            }
        });
    }

    private async void ConnectClick(object sender, RoutedEventArgs e)
    {
        // Connects with a null password, leaving the credential to be taken from what is stored or
        // from the session.
        if (SelectedProfile is { } profile) await Run(() => Connect(profile, null));
    }

    private async void ReconnectClick(object sender, RoutedEventArgs e)
    {
        if (SelectedMapping is not { } mapping) return;
        // Usa el perfil guardado si existe; si no, conserva la letra y la ruta
        // para reparar mapeos manuales sin pedir nuevamente al usuario.
        Profile? profile = model.Profiles.FirstOrDefault(p => p.Unc.Equals(mapping.Unc,
            StringComparison.OrdinalIgnoreCase) && (p.Letter == mapping.Letter || p.Letter.Length == 0));
        // The with expression forces the mapping's letter and persistence even onto a saved
        // profile with an automatic letter. A mapping without a profile gets Guid.Empty as its Id.
        await Run(() => Connect((profile ?? new Profile(Guid.Empty, mapping.Letter, mapping.Unc,
            mapping.Letter, "", mapping.Persistent)) with
        { Letter = mapping.Letter, Restore = mapping.Persistent }, null));
    }

    private async void DisconnectClick(object sender, RoutedEventArgs e)
    { if (SelectedMapping is { } mapping) await Run(() => Disconnect(mapping, false)); }

    private async void UnmapClick(object sender, RoutedEventArgs e)
    { if (SelectedMapping is { } mapping && Confirm($"¿Quitar el mapeo {mapping.Display}?")) await Run(() => Disconnect(mapping, true)); }

    private async void RemoveClick(object sender, RoutedEventArgs e)
    {
        // Declining the confirmation leaves the profile untouched.
        if (SelectedProfile is not { } profile || !Confirm($"¿Eliminar el perfil «{profile.Name}»?"))
        {
            return;
        }
        await Run(() =>
        {
            // The profile is removed and saved before the credential check. The credential is
            // deleted only when no profile in model.Profiles still matches it under
            // SameCredential.
            model.Preferences.Profiles.RemoveAll(p => p.Id == profile.Id);
            Save();
            if (!model.Profiles.Any(p => SameCredential(p, profile)))
            {
                Credentials.Delete(profile.Credential);
            }
            model.Status = "Perfil eliminado.";
            return Task.CompletedTask;
        });
    }

    private async void ForgetClick(object sender, RoutedEventArgs e)
    {
        if (SelectedProfile is not { } profile)
        {
            return;
        }
        await Run(() =>
        {
            // The shared-credential check comes before the confirmation, so a blocked deletion is
            // reported without prompting.
            if (model.Profiles.Any(other => OtherWithCredential(other, profile)))
            {
                throw new InvalidOperationException("Otros perfiles usan esta credencial compartida.");
            }
            if (Confirm($"¿Borrar la credencial de «{profile.Name}»?"))
            {
                Credentials.Delete(profile.Credential);
                model.Status = "Credencial eliminada.";
            }
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Shows a Yes/No prompt with No as the default. Only an explicit Yes returns true.
    /// </summary>
    private bool Confirm(string message) =>
        ThemedMessage.Show(this, message, "USB Extracción segura", MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No, "_Sí", "_No") == MessageBoxResult.Yes;

    /// <summary>
    /// Copies every preference into its control. Index settings are clamped to 0..2 and
    /// notification seconds to 1..30, so a stored 45 shows as "30". An accent that does not
    /// normalize shows as Jade. The crypto buttons are enabled only when CryptoTool.Locate finds
    /// the tool. Ends by repainting from the stored theme values.
    /// </summary>
    private void ReadSettings()
    {
        Preferences preferences = model.Preferences;
        AccentHex.Text = ThemePalette.Normalize(preferences.Accent) ?? ThemePalette.Jade;
        Dark.IsChecked = preferences.Dark;
        BlackLime.IsChecked = preferences.BlackLime;
        Startup.IsChecked = preferences.Startup;
        MinimizeTray.IsChecked = preferences.MinimizeToTray;
        HideTray.IsChecked = preferences.HideEmptyTray;
        HideNativeTray.IsChecked = preferences.HideNativeTray;
        HideReaders.IsChecked = preferences.HideEmptyReaders;
        ShowAllDrives.IsChecked = preferences.ShowAllStorage;
        ShowUsbDevices.IsChecked = preferences.ShowUsbPeripherals;
        CompactQuick.IsChecked = preferences.CompactTray;
        ShowCapacity.IsChecked = preferences.ShowTrayCapacity;
        ShowDeviceNames.IsChecked = preferences.ShowTrayDeviceNames;
        ShowVolumeRows.IsChecked = preferences.ShowTrayVolumes;
        ShowDeviceCount.IsChecked = preferences.ShowTrayCount;
        TrayDescending.IsChecked = preferences.TrayDescending;
        TraySort.SelectedIndex = Math.Clamp(preferences.TraySort, 0, 2);
        TrayIconSize.SelectedIndex = Math.Clamp(preferences.TrayIconSize, 0, 2);
        TrayLook.SelectedIndex = Math.Clamp(preferences.TrayLook, 0, 2);
        OperationNotices.IsChecked = preferences.ShowOperationNotifications;
        AutomaticUpdates.IsChecked = preferences.CheckUpdatesAutomatically;
        NotificationSeconds.Text = Math.Clamp(preferences.NotificationSeconds, 1, 30).ToString();
        RefreshPreferredLetters();
        ConfirmQuickEject.IsChecked = preferences.ConfirmTrayEject;
        Automation.IsChecked = preferences.Automation;
        Reminder.IsChecked = preferences.Reminder;
        Reserved.Text = preferences.Reserved;
        PanelKey.Text = preferences.PanelKey;
        EjectKey.Text = preferences.EjectKey;
        QuickKey.Text = preferences.QuickKey;
        MountCrypto.IsEnabled = DismountCrypto.IsEnabled = CryptoTool.Locate() is not null;
        UpdateProfileRows();
        ApplyPalette(preferences.Dark, preferences.Accent, preferences.BlackLime);
    }

    private void PreviewTheme(object? sender, RoutedEventArgs? e)
    {
        // Returns while AccentHex is not yet assigned, so the handler has nothing to read.
        if (AccentHex is null)
        {
            return;
        }
        string? hex = ThemePalette.Normalize(AccentHex.Text);
        bool blackLime = Dark is { IsChecked: true } && BlackLime is { IsChecked: true };
        if (AccentFeedback is not null)
        {
            AccentFeedback.Text = blackLime
                ? "Negro y lima usa el acento #B8EE52."
                : hex is null
                    ? "Introduce seis dígitos hexadecimales, por ejemplo #0B856F."
                    : "El tono visible se ajusta para mantener el contraste.";
        }
        // Repaints only for a valid hex code or a toggle of Dark or BlackLime. A toggle with an
        // invalid code falls back to the saved accent. Partial input such as "#12" only updates
        // the feedback text.
        if (hex is not null || sender == Dark || sender == BlackLime)
        {
            ApplyPalette(Dark.IsChecked == true, hex ?? model.Preferences.Accent, blackLime);
        }
    }

    /// <summary>
    /// Replaces the window's named brushes with the palette's colors. It then points the system
    /// text, window, menu and control brush keys at "Ink" and "Surface", so controls that use
    /// system colors follow the theme.
    /// </summary>
    private void ApplyPalette(bool dark, string accent, bool blackLime)
    {
        foreach (var (name, color) in ThemePalette.Create(dark, accent, blackLime))
        {
            Resources[name] = new SolidColorBrush(color);
        }
        Resources[SystemColors.ControlTextBrushKey] = Resources["Ink"];
        Resources[SystemColors.WindowTextBrushKey] = Resources["Ink"];
        Resources[SystemColors.WindowBrushKey] = Resources["Surface"];
        Resources[SystemColors.MenuBrushKey] = Resources["Surface"];
        Resources[SystemColors.MenuTextBrushKey] = Resources["Ink"];
        Resources[SystemColors.ControlBrushKey] = Resources["Surface"];
        ApplyTitleColors();
    }

    /// <summary>
    /// Persists preferences. The Run value holds the quoted executable path with "--logon" while
    /// startup is on or any profile restores at logon, and is deleted otherwise. Deleting with
    /// false does not fail when the value is already absent. It then reloads the controls,
    /// refilters the devices and reselects the same device by Id, or the first one.
    /// </summary>
    private void Save()
    {
        LocalStore.Save(model.Preferences, LocalStore.Location);
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run")!;
        if (model.Preferences.Startup || model.Preferences.Profiles.Any(p => p.Restore))
        {
            key.SetValue("Puerto", $"\"{Environment.ProcessPath}\" --logon");
        }
        else
        {
            key.DeleteValue("Puerto", false);
        }
        ReadSettings();
        string? id = SelectedDevice?.Id;
        model.Filter();
        Devices.SelectedItem = model.Devices.FirstOrDefault(d => d.Id == id) ?? model.Devices.FirstOrDefault();
        UpdateTray();
    }
}
