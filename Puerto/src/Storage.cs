/*
 * Manages Windows storage devices through Configuration Manager and volume mount-point APIs. List
 * builds the device inventory from DiskInventory and VolumeInventory, and optionally UsbInventory,
 * finding for each disk the ancestor device node that Windows can eject. Eject, Mount,
 * RenameVolume and RemoveMount act on that inventory. Each volume-changing method first calls
 * Current to confirm the volume is still where the inventory saw it. After a vetoed eject,
 * CurrentEjectTarget and FindEjectBlockers refresh the target and gather what holds it open, and
 * Benchmark checks free space before Measure times writes and reads of temporary files.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Puerto;

public static class Storage
{
    /// <summary>
    /// The cfgmgr32 calls below return a status code, and callers treat only zero as success.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNode", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNode(out uint node, string? id, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
    internal static extern int CM_Get_Parent(out uint parent, uint node, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID", CharSet = CharSet.Unicode)]
    internal static extern int CM_Get_Device_ID(uint node, StringBuilder id, int size, uint flags);

    /// <summary>
    /// The value is declared as a single uint with size 4, so only 4-byte properties such as the
    /// capability mask can be read through it.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Registry_Property", CharSet = CharSet.Unicode)]
    internal static extern int CM_Get_DevNode_Registry_Property(uint node, uint property, out uint type, out uint value, ref uint size, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Request_Device_EjectW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int CM_Request_Device_Eject(uint node, out int veto, StringBuilder name, uint length, uint flags);

    /// <summary>
    /// The kernel32 imports set SetLastError so failures can be turned into Win32Exception through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetVolumeMountPoint", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetVolumeMountPoint(string path, string volume);

    [DllImport("kernel32.dll", EntryPoint = "DeleteVolumeMountPoint", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeleteVolumeMountPoint(string path);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPoint", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string path, StringBuilder volume, int length);

    [DllImport("kernel32.dll", EntryPoint = "SetVolumeLabel", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetVolumeLabel(string root, string label);

    public static Device[] List() => List(false, false);

    /// <summary>
    /// Without flags, disks on the Windows system drive and non-removable secondary disks are left
    /// out. The result holds one Device per eject node, or per disk when a disk has none.
    /// </summary>
    public static Device[] List(bool includeAllStorage, bool includeUsbPeripherals)
    {
        var disks = DiskInventory.Enumerate();
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory)!;
        // Uses the drive part of the system root, for example "C:", to build a device path like
        // \\.\C: and get the disk numbers behind it.
        var systemDisks = DiskInventory.DiskNumbers(@"\\.\" + systemRoot[..2]);
        var systemEjectNodes = disks.Where(d => systemDisks.Contains(d.Number))
            .Select(d => FindEjectNode(d.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allVolumes = VolumeInventory.List();
        var devices = new List<Device>();
        foreach (var disk in disks)
        {
            var systemDisk = systemDisks.Contains(disk.Number);
            if (systemDisk && !includeAllStorage) continue;
            var eject = FindEjectNode(disk.Id);
            // A disk is secondary when it holds the system, or when it is not hot-plug, has no
            // eject node and is not on a USB, FireWire, SD or MMC bus.
            var secondary = systemDisk || !disk.HotPlug && eject == ""
                                        && disk.Bus is not ("USB" or "FireWire" or "SD" or "MMC");
            if (secondary && !includeAllStorage) continue;
            // Eject is disabled for secondary disks, for every disk when no system disk was found,
            // and for any disk sharing an eject node with a system disk, so ejecting it cannot
            // take the system disk along.
            if (secondary || systemDisks.Length == 0 || systemEjectNodes.Contains(eject))
                eject = "";
            // Volumes are marked Protected under the same conditions, which Mount, RenameVolume
            // and RemoveMount check.
            devices.Add(new Device(disk.Id, disk.Name, disk.Bus, eject,
                [.. allVolumes.Where(v => v.Number == disk.Number)
                              .Select(v => v.Volume with { Protected = secondary || systemDisks.Length == 0 })])
            { InventoryOnly = secondary });
        }
        if (includeUsbPeripherals) devices.AddRange(UsbInventory.List(disks.Select(disk => disk.Id)));
        // Devices sharing an eject node, such as several disks behind one USB device, collapse
        // into the first one, which gathers all their volumes.
        return [.. devices.GroupBy(d => d.EjectId == "" ? d.Id : d.EjectId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First() with { Volumes = [.. group.SelectMany(d => d.Volumes)] })];
    }

    /// <summary>
    /// Walks from the disk's node up through its parents and returns the node to eject, or "" if
    /// none is found. A USB\VID_ node that is not an interface (&amp;MI_) and has a capability bit
    /// from mask 6 wins. If such a USB node lacks those bits, or the walk reaches a root hub or
    /// fails, the disk node itself is returned when it had the bits.
    /// </summary>
    private static string FindEjectNode(string id)
    {
        if (CM_Locate_DevNode(out var node, id, 0) != 0) return "";
        var removableId = "";
        while (true)
        {
            var currentId = new StringBuilder(512);
            if (CM_Get_Device_ID(node, currentId, currentId.Capacity, 0) != 0) return removableId;
            var value = currentId.ToString();
            if (value.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase)) return removableId;
            const uint Capabilities = 16; // CM_DRP_CAPABILITIES
            uint size = 4;
            // The capability bits are tested only when the property read succeeds. A failed read
            // takes the else branch.
            if (CM_Get_DevNode_Registry_Property(node, Capabilities, out _, out var flags, ref size, 0) == 0
                && (flags & 6) != 0)
            {
                if (value.Equals(id, StringComparison.OrdinalIgnoreCase)) removableId = value;
                if (value.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase)
                    && !value.Contains(@"&MI_", StringComparison.OrdinalIgnoreCase))
                    return value;
            }
            else if (value.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase)
                     && !value.Contains(@"&MI_", StringComparison.OrdinalIgnoreCase))
                return removableId;
            if (CM_Get_Parent(out var parent, node, 0) != 0) return removableId;
            node = parent;
        }
    }

    /// <summary>
    /// Returns a ready-to-unplug message on success. A veto becomes an EjectBlockedException
    /// carrying the veto code.
    /// </summary>
    public static string Eject(Device device)
    {
        if (device.EjectId == "" || CM_Locate_DevNode(out var node, device.EjectId, 0) != 0)
            throw new InvalidOperationException("Windows no ofrece expulsión para este dispositivo en su estado actual.");
        var vetoName = new StringBuilder(512);
        if (CM_Request_Device_Eject(node, out var veto, vetoName, (uint)vetoName.Capacity, 0) == 0)
            return "Ya puedes desconectar la unidad";
        // Indexed by the veto code returned by Windows.
        string[] vetoTypes = ["causa no expuesta", "controlador antiguo", "cierre pendiente", "aplicación",
            "servicio", "archivos abiertos", "dispositivo", "controlador", "operación ilegal", "alimentación",
            "no extraíble", "controlador heredado", "privilegios insuficientes", "dispositivo ya retirado"];
        var fileHint = vetoName.ToString();
        // A veto name with control characters is dropped rather than shown or used as a path.
        if (fileHint.Any(char.IsControl)) fileHint = "";
        // ElementAtOrDefault gives null for a negative or too-large code, which falls back to the
        // generic text.
        var reason = vetoTypes.ElementAtOrDefault(veto) ?? "causa desconocida";
        throw new EjectBlockedException("Windows rechazó la expulsión (" + reason + ").",
            [], veto, veto == 5 ? fileHint : "", fileHint);
    }

    /// <summary>
    /// Takes a fresh inventory with default filters and requires exactly one device with the same
    /// Id under the same eject node. SingleOrDefault throws if several match. The result gets the
    /// distinct volumes of all devices sharing that node.
    /// </summary>
    internal static Device CurrentEjectTarget(Device selected)
    {
        var matches = List().Where(item => item.EjectId.Length > 0
                && item.EjectId.Equals(selected.EjectId, StringComparison.OrdinalIgnoreCase)).ToArray();
        var current = matches.SingleOrDefault(item => item.Id == selected.Id)
            ?? throw new IOException("La unidad se desconectó o cambió desde que se seleccionó.");
        return current with
        {
            Volumes = [.. matches.SelectMany(item => item.Volumes)
                .DistinctBy(volume => volume.Id, StringComparer.OrdinalIgnoreCase)]
        };
    }

    /// <summary>
    /// Each stage is skipped once cancellation is requested. Listed I/O, access and argument errors
    /// are swallowed, so the blockers found so far are still returned.
    /// </summary>
    internal static VolumeBlocker[] FindEjectBlockers(Device device, EjectBlockedException refusal,
        CancellationToken cancellation)
    {
        var blockers = refusal.Blockers;
        if (refusal.FileHint.Length > 0 && !cancellation.IsCancellationRequested)
            try { blockers = [.. blockers.Concat(RestartManager.Identify(refusal.FileHint, device))]; }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException) { }
        if (refusal.CanScan && !cancellation.IsCancellationRequested)
            try
            {
                // Duplicates are removed by process id, start time and case-insensitive path,
                // including duplicates from the Restart Manager stage.
                blockers = [.. blockers.Concat(OpenVolumeFiles.Scan(device, null, cancellation, false, false))
                    .DistinctBy(item => (item.Pid, item.Started, item.Path.ToUpperInvariant()))];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return blockers;
    }

    /// <summary>
    /// A one-character target after trimming is a drive letter, for example " e: " becomes "E:\".
    /// Anything else is an empty local NTFS folder and is allowed only when replace is false.
    /// </summary>
    public static void Mount(Volume volume, string target, bool replace = true, string reserved = "")
    {
        if (volume.Protected || volume.Id == "" || volume.Root.Equals(
            Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("El volumen está protegido o carece de identificador.");
        if (!Current(volume)) throw new InvalidOperationException("El volumen cambió desde el último inventario.");
        var letter = target.Trim().TrimEnd(':').ToUpperInvariant();
        if (letter.Length == 1)
        {
            // Letters A–C and any letter in the reserved string are refused.
            if (letter[0] is < 'D' or > 'Z' || reserved.ToUpperInvariant().Contains(letter[0]))
                throw new ArgumentException("Letra no disponible según la política de Puerto.");
            target = letter + @":\";
            if (target.Equals(volume.Root, StringComparison.OrdinalIgnoreCase)) return;
            // Network drive mappings count as occupied even when DriveInfo does not report them.
            if (DriveInfo.GetDrives().Any(d => d.Name.Equals(target, StringComparison.OrdinalIgnoreCase))
                || Network.List().Any(m => m.Letter == target[..2]))
                throw new IOException("La letra " + letter + ": ya está ocupada.");
        }
        else
        {
            if (replace) throw new ArgumentException("Introduce una letra para cambiarla.");
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)) + Path.DirectorySeparatorChar;
            var fullRoot = Path.GetPathRoot(full)!;
            if (full == fullRoot || fullRoot.StartsWith(@"\\") || new DriveInfo(fullRoot).DriveFormat != "NTFS" || !Directory.Exists(full)
                || Directory.EnumerateFileSystemEntries(full).Any())
                throw new ArgumentException("Selecciona una carpeta local NTFS vacía y sin punto de montaje.");
            // Checks the folder and each ancestor except the drive root for reparse points, such
            // as junctions or existing mounts.
            for (var d = new DirectoryInfo(full); d.Parent is not null; d = d.Parent)
                if (d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new ArgumentException("La carpeta de destino contiene un enlace o un montaje existente.");
            target = full;
        }
        // The old letter is removed before the new one is assigned. If the assignment fails, the
        // code tries to put the old letter back.
        var moveLetter = replace && VolumeInventory.IsLetter(volume.Root);
        if (moveLetter && !DeleteVolumeMountPoint(volume.Root))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var error = SetVolumeMountPoint(target, volume.Id)
            ? null : new Win32Exception(Marshal.GetLastWin32Error());
        if (error is not null)
        {
            // Only if putting the letter back fails and the volume is no longer found at its old
            // root is the restore error raised. Otherwise the original assignment error is thrown.
            if (moveLetter && !SetVolumeMountPoint(volume.Root, volume.Id) && !Current(volume))
                throw new DriveLetterRestoreException(volume.Root, error);
            throw error;
        }
    }

    public static void RenameVolume(Volume volume, string label)
    {
        if (volume.Protected || !Current(volume))
            throw new InvalidOperationException("El volumen está protegido o cambió desde el último inventario.");
        // An empty label is passed as null, which asks Windows to clear the label.
        if (!SetVolumeLabel(volume.Id, label.Length == 0 ? null! : label))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public static void RemoveMount(Volume volume, string path)
    {
        // Current is checked against the given path, so the mount point must still resolve to this
        // volume's Id.
        if (volume.Protected || !volume.MountPaths.Contains(path, StringComparer.OrdinalIgnoreCase)
            || !Current(volume with { Root = path }))
            throw new InvalidOperationException("El punto de montaje está protegido o ha cambiado.");
        if (!DeleteVolumeMountPoint(path)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// A volume whose Root is its own volume GUID path has no mount point to resolve, so only its
    /// existence is checked. Otherwise the name Windows reports for Root must equal the Id.
    /// </summary>
    internal static bool Current(Volume volume)
    {
        if (volume.Root.Equals(volume.Id, StringComparison.OrdinalIgnoreCase)) return VolumeInventory.Exists(volume.Id);
        var actual = new StringBuilder(64);
        return GetVolumeNameForVolumeMountPoint(volume.Root, actual, actual.Capacity)
            && string.Equals(actual.ToString(), volume.Id, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> Benchmark(Volume volume, IProgress<int> progress, CancellationToken token)
    {
        int[] sizes = [32 * 1024, 3 * 1024 * 1024, 100 * 1024 * 1024];
        if (volume.Id == "" || !Current(volume)) throw new IOException("El volumen cambió desde el último inventario.");
        // Files are created one at a time and deleted on close, so peak use is the largest size,
        // 100 MiB.
        if (VolumeInventory.AvailableSpace(volume.Id) < (ulong)sizes[^1])
            throw new IOException("Se necesitan al menos 100 MiB libres.");
        return await Measure(volume.Root, progress, token);
    }

    /// <summary>
    /// Each size gets its own temporary file that is written, flushed to the device, read back and
    /// deleted when disposed at the end of the iteration. Rates are in MiB per second.
    /// </summary>
    internal static async Task<string> Measure(string directory, IProgress<int> progress, CancellationToken token)
    {
        int[] sizes = [32 * 1024, 3 * 1024 * 1024, 100 * 1024 * 1024];
        var output = new List<string>();
        // A 1 MiB random buffer is reused, so a 3 MiB file takes three writes and the 32 KiB file
        // takes one partial write.
        var buffer = new byte[1024 * 1024];
        RandomNumberGenerator.Fill(buffer);
        var writes = new List<double>();
        var reads = new List<double>();
        for (var index = 0; index < sizes.Length; index++)
        {
            var size = sizes[index];
            var path = Path.Combine(directory, $"puerto-{Guid.NewGuid():N}.tmp");
            token.ThrowIfCancellationRequested();
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                buffer.Length, FileOptions.WriteThrough | FileOptions.DeleteOnClose | FileOptions.Asynchronous);
            var timer = Stopwatch.StartNew();
            for (var offset = 0; offset < size; offset += buffer.Length)
                await file.WriteAsync(buffer.AsMemory(0, Math.Min(size - offset, buffer.Length)), token);
            // Flush(true) forces data to the device so the write timing includes it.
            file.Flush(true);
            writes.Add(size / 1048576.0 / timer.Elapsed.TotalSeconds);
            // Two reports per size give 16, 33, 50, 66, 83 and 100 percent with integer division.
            progress.Report((index * 2 + 1) * 100 / 6);
            file.Position = 0;
            timer.Restart();
            for (var offset = 0; offset < size; offset += buffer.Length)
                await file.ReadExactlyAsync(buffer.AsMemory(0, Math.Min(size - offset, buffer.Length)), token);
            reads.Add(size / 1048576.0 / timer.Elapsed.TotalSeconds);
            progress.Report((index * 2 + 2) * 100 / 6);
            var label = index == 0 ? "32 KiB" : $"{size / 1048576} MiB";
            output.Add($"{label} → lectura {reads[^1]:N1}, escritura {writes[^1]:N1} MiB/s");
        }
        // The average is the plain mean of the three per-size rates, not weighted by size.
        output.Add($"Promedio → lectura {reads.Average():N1}, escritura {writes.Average():N1} MiB/s");
        output.Add("La lectura puede incluir la caché de Windows.");
        return string.Join(Environment.NewLine, output);
    }
}

/// <summary>
/// Raised by Mount when a failed letter change also left the volume without its previous letter.
/// The message names that letter.
/// </summary>
sealed class DriveLetterRestoreException : IOException
{
    internal const int ExitCode = 20001;
    public DriveLetterRestoreException(string original, Exception cause) : base(
        "Windows no pudo asignar la nueva letra ni restaurar " + original
        + ". Actualiza el inventario para comprobar el volumen.", cause) { }
}
