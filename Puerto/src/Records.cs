/*
 * Holds the records for removable volumes, devices, saved SMB profiles and drive mappings, plus
 * two types nested in the main window. Positional values and ShowInTray go to JSON; the JsonIgnore
 * members are computed or set at runtime.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Puerto;

public partial class MainWindow : Window
{
    internal enum UsbChange { Connected, Removed, Ejected }

    /// <summary>
    /// Sequential Unicode layout keeps the fields in declared order for marshaling; Name holds a
    /// single UTF-16 unit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceBroadcastInterface { public int Size, Type, Reserved; public Guid ClassId; public ushort Name; }
}

public record Volume(string Id, string Root, string Name, long Size, long Free)
{
    /// <summary>
    /// The divisor is 2^30, so the GB figures are really GiB; Free 5368709120 shows as 5.0.
    /// </summary>
    public string Display => $"{Root}  {Name} · {Free / 1073741824d:N1} GB libres de {Size / 1073741824d:N1} GB";

    [JsonIgnore]
    public double Used => Size <= 0 ? 0d : Math.Clamp(100d * (Size - Free) / Size, 0d, 100d);

    [JsonIgnore]
    public string Capacity => $"{Free / 1073741824d:N1} de {Size / 1073741824d:N1} GiB libres";

    [JsonIgnore]
    public string FileSystem { get; init; } = "";

    [JsonIgnore]
    public string[] MountPaths { get; init; } = Array.Empty<string>();

    [JsonIgnore]
    public bool Protected { get; init; }
}

public record Device(string Id, string Name, string Bus, string EjectId, Volume[] Volumes)
{
    public string Display => $"{Name} · {Bus} · {Volumes.Length} volumen(es)";

    [JsonIgnore]
    public string Symbol { get; init; } = "▣";

    [JsonIgnore]
    public ImageSource? CustomIcon { get; init; }

    [JsonIgnore]
    public string Summary => Bus + " · " + (RecoveryStatus.Length > 0 ? RecoveryStatus : InventoryOnly ? "Consulta" : EjectId.Length > 0 ? "Expulsable" : "Conectado");

    [JsonIgnore]
    public string RecoveryStatus { get; init; } = "";

    [JsonIgnore]
    public string TrayGroup { get; init; } = "Mostrados en el menú";

    [JsonIgnore]
    public bool InventoryOnly { get; init; }
}

public record Profile(Guid Id, string Name, string Unc, string Letter, string User, bool Restore)
{
    public bool ShowInTray { get; init; } = true;

    [JsonIgnore]
    public string Status { get; init; } = "Sin conexión";

    [JsonIgnore]
    public string DisplayLetter { get; init; } = "";

    [JsonIgnore]
    public string Server => Unc.Split('\\', StringSplitOptions.RemoveEmptyEntries).First();

    [JsonIgnore]
    public string Credential => "Puerto/SMB/" + Server.ToUpperInvariant() + "/" + User.ToUpperInvariant();
}

public record Mapping(string Letter, string Unc, bool Active, bool Persistent)
{
    public string Display => $"{Letter}  {Unc} · {(Active ? "Conectada" : "Recordada")} ";

    [JsonIgnore]
    public string Status => Active ? "Conectada" : "Recordada";

    /// <summary>
    /// The live mapping under a letter such as "E:", or null when there is none.
    /// </summary>
    public static Mapping? Query(string letter) => Network.List().FirstOrDefault(mapping => mapping.Letter == letter);
}
