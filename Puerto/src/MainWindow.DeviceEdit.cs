/*
 * Holds the state and actions of the device edit dialog: the icon preview, the TrueCrypt buttons
 * and saving. It also defines small predicates that compare profiles and mappings by UNC path,
 * letter and credential. SaveAsync checks the icon text and the chosen letters, then takes the
 * owner's operations lock and moves each pending volume to its new letter. Each move is recorded
 * in appliedLetters and removed from pendingLetters as soon as it succeeds, so a save that is
 * retried after a failure only handles the moves that are left. After the moves, it writes the
 * device preferences and the preferred letters, saves, and refreshes if any letter moved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Puerto;

public partial class MainWindow
{
    // Una letra se puede elegir si es la actual o si ni está ocupada ni reservada.
    private bool LetterAvailable(string value, string current, HashSet<string> occupied) =>
        value == current || !occupied.Contains(value) && !model.Preferences.Reserved.Contains(value[0]);

    /// <summary>
    /// True for a different profile that uses the same credential as old.
    /// </summary>
    private static bool OtherWithCredential(Profile profile, Profile old) =>
        profile.Id != old.Id && profile.Credential == old.Credential;

    /// <summary>
    /// Needs a non-empty letter and a case-insensitive UNC match; if old fixes no letter, any
    /// letter on that share counts.
    /// </summary>
    private static bool MappedFrom(Mapping mapping, Profile old) =>
        mapping.Letter.Length > 0 && mapping.Unc.Equals(old.Unc, StringComparison.OrdinalIgnoreCase)
        && (old.Letter.Length == 0 || mapping.Letter == old.Letter);

    private static bool SameCredential(Profile profile, Profile old) =>
        profile.Credential == old.Credential;

    // Estado del diálogo de edición de un dispositivo.
    private sealed class DeviceEdit
    {
        /// <summary>
        /// Imported image bytes; while non-null they replace the text glyph in the preview and are
        /// stored as IconImage on save.
        /// </summary>
        internal byte[]? iconData;
        internal ContentControl preview = null!;
        internal Device device = null!;
        internal DevicePreferences old = null!;
        internal TextBox icon = null!;
        internal Editor form = null!;
        internal MainWindow owner = null!;
        /// <summary>
        /// Volume id to target letter for moves not yet done; entries leave once their move
        /// succeeds.
        /// </summary>
        internal Dictionary<string, string> pendingLetters = null!;
        /// <summary>
        /// Volume id to the letter it was already moved to, kept across save attempts.
        /// </summary>
        internal Dictionary<string, string> appliedLetters = null!;
        /// <summary>
        /// Volume id to preferred letter, where null means remove the preference.
        /// </summary>
        internal Dictionary<string, string?> pendingPreferences = null!;
        internal TextBox name = null!;
        internal CheckBox hide = null!;
        internal TextBox portable = null!;
        internal TextBox connect = null!;
        internal TextBox before = null!;
        internal TextBox after = null!;

        /// <summary>
        /// Falls back to drawing the device symbol from the current icon text when iconData decodes
        /// to no image.
        /// </summary>
        internal void UpdatePreview()
        {
            BitmapSource? image = DeviceIcon.Decode(iconData);
            FrameworkElement element;
            if (image is not null)
                element = new System.Windows.Controls.Image { Source=image, Width=32, Height=32 };
            else
                element = Glyphs.Draw(Dashboard.DeviceSymbol(device, old with { Icon=icon.Text }),
                    (System.Windows.Media.Brush)form.FindResource("Accent"), 30);
            preview.Content = element;
        }

        internal void IconChanged(object sender, TextChangedEventArgs e)
        {
            // Typing an icon drops any imported image, so the text wins.
            iconData = null;
            UpdatePreview();
        }

        internal Task BrowseIcon()
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title="Seleccionar icono del dispositivo",
                Filter="Iconos e imágenes (*.ico;*.png)|*.ico;*.png",
                RestoreDirectory=true
            };
            if (dialog.ShowDialog(form).GetValueOrDefault())
            {
                iconData = DeviceIcon.Import(dialog.FileName);
                UpdatePreview();
            }
            return Task.CompletedTask;
        }

        internal Task ResetIcon()
        {
            iconData = null;
            // Restores the default text glyph as well as clearing the image.
            icon.Text = "▣";
            UpdatePreview();
            return Task.CompletedTask;
        }

        internal Task MountTrueCrypt() => owner.TrueCrypt(false, form);

        internal Task DismountTrueCrypt() => owner.TrueCrypt(true, form);

        internal async Task SaveAsync()
        {
            // Both checks run before the lock is taken, so bad input never holds up other
            // operations.
            if (icon.Text.Length > 8)
                throw new ArgumentException("Usa un icono de hasta 8 caracteres.");
            // Letters are compared ignoring case, so "E" and "e" count as one value: 1 distinct
            // value against 2 entries throws.
            if (pendingLetters.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != pendingLetters.Count)
                throw new ArgumentException("Elige una letra distinta para cada volumen.");
            // Runs this save one at a time with the owner's other operations; finally releases the
            // lock even if a move throws.
            await owner.operations.WaitAsync();
            try
            {
                // Iterates a copy because the loop removes entries from pendingLetters.
                foreach ((string id, string letter) in pendingLetters.ToArray())
                {
                    Volume volume = device.Volumes.Single(item => StringComparer.OrdinalIgnoreCase.Equals(item.Id, id));
                    // Si ya se movió en un intento anterior, se parte de la letra nueva.
                    if (appliedLetters.TryGetValue(id, out string? applied))
                        volume = volume with { Root=applied + "\\" };
                    await owner.MountWithConsent(volume, letter, true);
                    // Recorded right after each mount, so a later failure keeps earlier moves
                    // done.
                    appliedLetters[id] = letter;
                    pendingLetters.Remove(id);
                    // A moved volume's preference is saved to disk at once, so it survives a later
                    // failed move.
                    if (pendingPreferences.Remove(id, out string? preferred))
                    {
                        SetPreferredLetter(id, preferred);
                        LocalStore.Save(owner.model.Preferences, LocalStore.Location);
                    }
                }
                owner.model.Preferences.Devices[device.Id] = new DevicePreferences(name.Text.Trim(), icon.Text,
                    hide.IsChecked.GetValueOrDefault(), portable.Text.Trim(), connect.Text.Trim(), before.Text.Trim(),
                    after.Text.Trim()) { IconImage=iconData };
                // Only preferences not already written in the loop are left here.
                foreach ((string id, string? preferred) in pendingPreferences)
                    SetPreferredLetter(id, preferred);
                owner.Save();
                // Refreshes if any letter moved, in this attempt or an earlier one.
                if (appliedLetters.Count > 0)
                    await owner.Refresh();
            }
            finally
            {
                owner.operations.Release();
            }
        }

        internal void SetPreferredLetter(string id, string? preferredLetter)
        {
            if (preferredLetter is null)
            {
                owner.model.Preferences.PreferredLetters.Remove(id);
                return;
            }
            owner.model.Preferences.PreferredLetters[id] = preferredLetter;
        }
    }
}
