using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Puerto;

/// <summary>
/// The main window's model and DataContext: the inventory, the rows the lists show, the status
/// line and the search text.
/// </summary>
internal sealed class Dashboard : INotifyPropertyChanged
{
    const string Shown = "Mostrados en el menú", Hidden = "Ocultos del menú";
    string status = "";
    string search = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public Preferences Preferences { get; set; } = new();
    public Device[] Inventory { get; set; } = [];
    /// <summary>Ejected USB devices that still sit on their port, shown as reconnectable rows.</summary>
    public Device[] Ejected { get; set; } = [];
    public HashSet<string> PendingRecoveryIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<Device> Devices { get; } = new();
    public ObservableCollection<Volume> Volumes { get; } = new();
    public ObservableCollection<Mapping> Mappings { get; } = new();
    public ObservableCollection<Profile> Profiles { get; } = new();

    public string Status
    {
        get => status;
        set { status = value; PropertyChanged?.Invoke(this, new(nameof(Status))); }
    }

    /// <summary>The search box's text; every change filters the device list again.</summary>
    public string Search
    {
        get => search;
        set { search = value ?? ""; Filter(); }
    }

    public DevicePreferences For(Device device) =>
        Preferences.Devices.GetValueOrDefault(device.Id) ?? new DevicePreferences();

    /// <summary>Inventory-only devices never appear in the tray; others unless hidden.</summary>
    public bool InTray(Device device) => !device.InventoryOnly && !For(device).Hidden;

    /// <summary>
    /// Rebuilds the device rows: an ejected record stands in for its inventory entry, empty
    /// readers are left out when the option asks, the search text matches names, bus and volumes,
    /// and each row is grouped by whether the tray shows it.
    /// </summary>
    public void Filter()
    {
        var ejected = Ejected.ToDictionary(device => device.Id, StringComparer.OrdinalIgnoreCase);
        var rows = Inventory.Select(device => ejected.Remove(device.Id, out var record) ? record : device)
            .Concat(ejected.Values)
            .Where(device => !Preferences.HideEmptyReaders || device.Volumes.Length > 0
                || device.InventoryOnly || device.RecoveryStatus.Length > 0)
            .Where(Matches)
            .Select(device => device with
            {
                TrayGroup = InTray(device) ? Shown : Hidden,
                Name = For(device).Name is { Length: > 0 } name ? name : device.Name,
                Symbol = DeviceSymbol(device, For(device)),
                CustomIcon = DeviceIcon.Decode(For(device).IconImage),
            });
        Replace(Devices, rows);
    }

    bool Matches(Device device)
    {
        var text = search.Trim();
        if (text.Length == 0) return true;
        return new[] { device.Name, For(device).Name, device.Bus }
            .Concat(device.Volumes.SelectMany(volume => new[] { volume.Root, volume.Name }))
            .Any(value => value.Contains(text, StringComparison.CurrentCultureIgnoreCase));
    }

    public static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        var copy = items.ToArray();
        collection.Clear();
        foreach (var item in copy) collection.Add(item);
    }

    /// <summary>The symbol the user chose for the device, else the device's own.</summary>
    public static string DeviceSymbol(Device device, DevicePreferences preferences) =>
        preferences.Icon.Trim() is { Length: > 0 } icon ? icon : device.Symbol;
}
