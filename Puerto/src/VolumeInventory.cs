/*
 * Enumerates Windows volumes through kernel32's volume APIs and keeps only those that
 * DiskInventory maps to exactly one disk number. Each kept volume is paired with that disk number
 * and a Volume holding its label, file system, total and available bytes, and mount paths. Volumes
 * whose information or free-space queries fail are skipped. Exists and AvailableSpace query a
 * single volume by its ID, and AvailableSpace throws IOException when Windows cannot report free
 * space.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Puerto;

internal static class VolumeInventory
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstVolume(StringBuilder name, uint length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextVolume(IntPtr handle, StringBuilder name, uint length);

    [DllImport("kernel32.dll")]
    private static extern bool FindVolumeClose(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNamesForVolumeName(
        string name,
        [Out] char[] paths,
        uint capacity,
        out uint required);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string root,
        StringBuilder label,
        uint capacity,
        out uint serial,
        out uint maxComponentLength,
        out uint flags,
        IntPtr fileSystem,
        uint fileSystemCapacity);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceEx(
        string root,
        out ulong available,
        out ulong total,
        out ulong free);

    public static List<(uint Number, Volume Volume)> List()
    {
        var result = new List<(uint, Volume)>();
        // A volume GUID path fits well under 64 characters, and this same builder is refilled by
        // each FindNextVolume call.
        var id = new StringBuilder(64);
        var handle = FindFirstVolume(id, (uint)id.Capacity);
        // INVALID_HANDLE_VALUE means enumeration could not start, so an empty list is returned
        // without calling FindVolumeClose.
        if (handle == new IntPtr(-1)) return result;
        try
        {
            do
            {
                var path = id.ToString();
                var disks = DiskInventory.DiskNumbers(path);
                // Inside a do-while, continue jumps to the FindNextVolume condition, so skipping a
                // volume spanning zero or several disks still advances the enumeration.
                if (disks.Length != 1) continue;
                var label = new StringBuilder(256);
                // 512 bytes holds 256 UTF-16 characters, matching the 256 passed as the file
                // system buffer size.
                var fileSystemBuffer = Marshal.AllocHGlobal(512);
                string fileSystem;
                try
                {
                    if (!GetVolumeInformation(path, label, (uint)label.Capacity,
                        out _, out _, out _, fileSystemBuffer, 256))
                        continue;
                    fileSystem = Marshal.PtrToStringUni(fileSystemBuffer) ?? "";
                }
                finally
                {
                    Marshal.FreeHGlobal(fileSystemBuffer);
                }
                if (!GetDiskFreeSpaceEx(path, out var available, out var total, out _))
                    continue;
                var paths = Paths(path);
                var root = paths.FirstOrDefault(IsLetter) ?? paths.FirstOrDefault() ?? path;
                result.Add((disks[0], new Volume(
                    path,
                    root,
                    label.ToString(),
                    (long)total,
                    (long)available) { FileSystem = fileSystem, MountPaths = paths }));
            } while (FindNextVolume(handle, id, (uint)id.Capacity));
            return result;
        }
        finally
        {
            FindVolumeClose(handle);
        }
    }

    private static string[] Paths(string id)
    {
        var paths = new char[512];
        if (!GetVolumePathNamesForVolumeName(id, paths, (uint)paths.Length, out var required))
        {
            // ERROR_MORE_DATA means the buffer was too small; any other error, or a requirement
            // above 64K characters, yields no paths.
            const int moreData = 234;
            if (Marshal.GetLastWin32Error() != moreData || required > 64 * 1024)
                return [];
            paths = new char[required];
            if (!GetVolumePathNamesForVolumeName(id, paths, required, out _))
                return [];
        }
        // The result is a list of null-terminated strings ending in an extra null, so removing
        // empty entries drops the terminators and unused buffer space.
        return new string(paths).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Only a bare drive root such as "E:\" matches; "E:\mnt\" does not.
    /// </summary>
    public static bool IsLetter(string path) =>
        path.Length == 3 && path[1] == ':' && path[2] == '\\';

    /// <summary>
    /// No file system buffer is requested, because only whether the query succeeds matters.
    /// </summary>
    public static bool Exists(string id) =>
        GetVolumeInformation(id, new StringBuilder(256), 256,
            out _, out _, out _, IntPtr.Zero, 0);

    /// <summary>
    /// Returns the bytes available to the calling user, which can be fewer than the volume's total
    /// free bytes.
    /// </summary>
    public static ulong AvailableSpace(string id)
    {
        if (!GetDiskFreeSpaceEx(id, out var available, out _, out _))
            throw new IOException("Windows no pudo consultar el espacio libre del volumen.");
        return available;
    }
}
