using System.Windows;
using System.Windows.Controls;

namespace Puerto;

public partial class MainWindow : Window
{
    // The volume section of the device properties: the controls AddVolumeProperties builds and
    // the edits it has recorded but not yet saved.
    private sealed partial class VolumeProperties
    {
        public MainWindow owner = null!;
        public Editor form = null!;
        public List<Volume> choices = null!;
        public ComboBox selector = null!;
        public TextBox label = null!;
        public ComboBox letter = null!;
        public CheckBox preferred = null!;
        public ComboBox mounts = null!;
        public TextBlock info = null!;
        public TextBlock letterStatus = null!;
        public Volume selected = null!;
        public bool updatingFields;
        public Dictionary<string, string> pendingLetters = null!;
        public Dictionary<string, string?> pendingPreferences = null!;

        internal Volume CurrentVolume() => (Volume)selector.SelectedItem;

        // An unsaved choice, including a cleared one (null), takes precedence over the stored one.
        internal string? RequestedLetter(Volume volume) =>
            pendingPreferences.TryGetValue(volume.Id, out var pending) ? pending
                : owner.model.Preferences.PreferredLetters.GetValueOrDefault(volume.Id);
    }
}
