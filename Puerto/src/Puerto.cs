using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Puerto;

/// <summary>
/// Native visibility adapter for Software\Microsoft\Windows\CurrentVersion\Applets\SysTray.
///
/// The Services DWORD carries the eject icon in its 0x2 bit. After each change the
/// shell is refreshed by running systray.exe. A recovery file is leased while the
/// icon is hidden, and the icon is restored on disable or graceful exit.
/// </summary>
internal sealed class NativeTrayVisibility : IDisposable
{
    const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Applets\SysTray";
    const string Setting = "Services";
    const int EjectIconBit = 0x2;
    /// <summary>
    /// The recovery marker sits beside preferences.json, so it survives a crash and is found again
    /// by the next run.
    /// </summary>
    readonly string recoveryFile = Path.Combine(Path.GetDirectoryName(LocalStore.Location)!, "native-tray.restore");
    readonly string refreshProgram = Path.Combine(Environment.SystemDirectory, "systray.exe");
    FileStream? lease;

    /// <summary>The Services value with the eject icon's bit cleared.</summary>
    internal static int HiddenValue(int current) => current & ~EjectIconBit;

    /// <summary>Restores only Puerto's one-bit change; setting the bit on exit is intentional.</summary>
    internal static int RestoredValue(int current) => current | EjectIconBit;

    /// <summary>Applies or releases the shell preference and preserves Windows' value on any failure.</summary>
    public string Apply(bool hide)
    {
        // Disabling when this process holds no lease and no marker exists means Puerto never hid
        // the icon, so Windows' value is left untouched.
        if (!hide && lease == null && !File.Exists(recoveryFile)) return "Opción desactivada.";
        try
        {
            // This is checked before the lease is taken, so no lock file is created when the shell
            // cannot be refreshed.
            if (!File.Exists(refreshProgram)) return "El ajuste automático no está disponible en esta versión de Windows.";
            if (lease == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(recoveryFile)!);
                // The lock is held with FileShare.None until Dispose, so a second instance gets an
                // IOException here, which the catch below reports as a message.
                lease = new FileStream(recoveryFile + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            // This also fails when the key or value is missing or the value is not a DWORD.
            if (key?.GetValue(Setting) is not int current) return "Windows no expone el ajuste de compatibilidad. Usa el botón de configuración de la barra de tareas.";
            if (!hide) { Restore(key, current); return "Opción desactivada."; }
            // If the bit is already clear, no marker is written, so a later restore leaves the
            // user's own choice alone. Example: 0x7 becomes 0x5, while 0x5 stays 0x5.
            if (HiddenValue(current) != current)
            {
                // Marker first: a crash between write and broadcast restores on the next exit.
                File.WriteAllText(recoveryFile, "restore-eject-icon");
                key.SetValue(Setting, HiddenValue(current), RegistryValueKind.DWord);
                RefreshShell();
            }
            return "Ocultación solicitada a Windows.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or SecurityException) { return "No se pudo cambiar el icono nativo: " + ex.Message; }
    }

    void Restore(RegistryKey key, int flags)
    {
        // Only an exact marker match restores anything. Otherwise the file is kept and the value
        // is left alone.
        if (!File.Exists(recoveryFile) || File.ReadAllText(recoveryFile) != "restore-eject-icon") return;
        // Don't resurrect a value the user restored while Puerto owned the recovery lease.
        if (RestoredValue(flags) != flags) { key.SetValue(Setting, RestoredValue(flags), RegistryValueKind.DWord); RefreshShell(); }
        // The marker is removed even when the bit was already set, so the restore runs at most
        // once.
        File.Delete(recoveryFile);
    }

    void RefreshShell()
    {
        ProcessStartInfo refresh = new(refreshProgram) { UseShellExecute = false, CreateNoWindow = true };
        // The process is not awaited. The using only releases its handle.
        using (Process.Start(refresh)) { }
    }

    public void Dispose()
    {
        if (lease == null) return;
        // The lease is checked first, so disposing before any Apply leaves the registry alone.
        // Failures from Apply come back as a message and do not stop the lease from being
        // released.
        try { Apply(false); }
        finally { lease.Dispose(); lease = null; }
    }
}

/// <summary>The user's preferences for one loaded device.</summary>
public record DevicePreferences(string Name = "", string Icon = "▣", bool Hidden = false,
    string Portable = "", string OnConnect = "", string BeforeEject = "", string AfterEject = "")
{
    /// <summary>A tray image for this device; left out of the saved file when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte[]? IconImage { get; init; }
}

public class Preferences
{
    public bool Dark { get; set; }
    public string Accent { get; set; } = ThemePalette.Jade;
    public bool MinimizeToTray { get; set; } = true;
    public bool HideNativeTray { get; set; } = true;
    public bool BlackLime { get; set; }
    public bool HideEmptyTray { get; set; }
    public bool HideEmptyReaders { get; set; }
    public bool ShowAllStorage { get; set; }
    public bool ShowUsbPeripherals { get; set; }
    public bool Startup { get; set; }
    public bool ShowTrayCapacity { get; set; } = true;
    public bool ShowTrayDeviceNames { get; set; } = true;
    public bool ShowTrayVolumes { get; set; } = true;
    public bool ShowOperationNotifications { get; set; } = true;
    public bool CheckUpdatesAutomatically { get; set; } = true;
    public int NotificationSeconds { get; set; } = 5;
    public bool CompactTray { get; set; }
    public PanelPosition? QuickPosition { get; set; }
    public string Reserved { get; set; } = "";
    public string PanelKey { get; set; } = "P";
    public string QuickKey { get; set; } = "M";
    public string EjectKey { get; set; } = "";
    public bool ShowTrayCount { get; set; }
    public bool TrayDescending { get; set; }
    public int TraySort { get; set; }
    public int TrayIconSize { get; set; }
    public int TrayLook { get; set; }
    public bool ConfirmTrayEject { get; set; }
    public Dictionary<string, DevicePreferences> Devices { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Automation { get; set; }
    public List<Profile> Profiles { get; set; } = new();
    public Dictionary<string, string> PreferredLetters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Reminder { get; set; }
}

public sealed record PanelPosition(int X, int Y);

/// <summary>A theme file is deliberately tiny: it pairs exactly the state and the accent
/// that produce one supported palette.</summary>
record ExportedTheme(string Format, bool Dark, string Accent, bool BlackLime = false)
{
    /// <summary>
    /// This value is written into every exported theme and compared exactly on import.
    /// </summary>
    public const string Identifier = "puerto-theme-v1";
}

/// <summary>
/// Loads and saves preferences, themes and the welcome history as JSON files
/// in the local application data folder.
/// </summary>
public static class LocalStore
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Puerto");
    public static readonly string Location = Path.Combine(Folder, "preferences.json");
    internal static readonly string WelcomeLocation = Path.Combine(Folder, "welcome.json");
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static Preferences Load(string path)
    {
        if (!File.Exists(path)) return new Preferences();
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        // Only theme files carry a Format property, and the name match is case-sensitive. This
        // stops an imported theme from being loaded as preferences.
        if (document.RootElement.TryGetProperty("Format", out _))
        { throw new InvalidDataException("Este archivo es un tema. Usa Importar tema desde la sección Temas."); }
        Preferences loaded = JsonSerializer.Deserialize<Preferences>(document.RootElement, Options)
            ?? throw new InvalidDataException("El archivo de preferencias está vacío.");
        // Deserialization swaps in dictionaries with the default comparer, so both are rebuilt as
        // case-insensitive. A JSON null becomes empty, and keys differing only by case keep the
        // last value.
        Dictionary<string, string> letters = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string device, string letter) in loaded.PreferredLetters ?? new())
        { letters[device] = letter; }
        loaded.PreferredLetters = letters;
        Dictionary<string, DevicePreferences> devices = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string device, DevicePreferences settings) in loaded.Devices ?? new())
        { devices[device] = settings; }
        loaded.Devices = devices;
        return loaded;
    }

    /// <summary>Reads a portable theme while keeping local preferences untouched.</summary>
    internal static ExportedTheme LoadTheme(string path)
    {
        ExportedTheme? theme = JsonSerializer.Deserialize<ExportedTheme>(File.ReadAllText(path), Options);
        // A JSON null, any other Format string, or an accent that does not normalize is rejected.
        if (theme is not { Format: ExportedTheme.Identifier } || ThemePalette.Normalize(theme.Accent) == null)
        { throw new InvalidDataException("Selecciona un tema de Puerto con un color hexadecimal válido."); }
        return theme;
    }

    /// <summary>Writes a portable theme file.</summary>
    internal static void SaveTheme(ExportedTheme theme, string path) => Write(theme, path);
    /// <summary>Reads the welcome history; empty when the file is missing.</summary>
    internal static Dictionary<string, int> LoadWelcomeHistory(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path), Options) ?? new() : new();
    internal static void SaveWelcomeHistory(Dictionary<string, int> history, string path) => Write(history, path);
    public static void Save(Preferences preferences, string path) => Write(preferences, path);

    static void Write<T>(T value, string path)
    {
        // GetFullPath gives a bare file name a real directory instead of an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A unique name in the same folder keeps concurrent writes apart and makes the move a
        // rename on the same volume.
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Stabilize the serialized form before the atomic replacement.
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
            // Readers see either the old file or the complete new one, never a partial write.
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}

/// <summary>An I/O failure caused by conflicting stored credentials, carrying the mappings involved.</summary>
public sealed class CredentialConflict(string message, Mapping[] mappings, Exception inner)
    : IOException(message, inner)
{
    /// <summary>The mappings involved in the conflict.</summary>
    public Mapping[] Mappings { get; } = mappings;
}
