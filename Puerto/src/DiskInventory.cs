/*
 * Lists the system's disks through SetupAPI device-interface enumeration, and maps volumes back to
 * disk numbers, both by sending DeviceIoControl queries to handles opened with no access rights.
 * Enumerate walks each disk interface, opens its device path, and builds a Disk record from the
 * disk number, instance id, bus type, hot-plug flags and a name read by ReadName. Entries that
 * fail a step are skipped rather than failing the whole list. DiskNumbers takes a volume path and
 * returns the distinct disk numbers that its extents lie on. Open and Query are the shared
 * helpers, and Query returns only the bytes the driver reported, or null on failure.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Puerto;

internal static class DiskInventory
{
    /// <summary>
    /// Managed mirrors of SetupAPI structs; Size must be set to the struct size before each call
    /// that fills them.
    /// </summary>
    struct DeviceInterface { public uint Size; public Guid Class; public uint Flags; public nint Reserved; }
    internal struct DeviceInfo { public uint Size; public Guid Class; public uint Node; public nint Reserved; }
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint SetupDiGetClassDevs(ref Guid classId, string? enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiEnumDeviceInterfaces(nint set, nint info, ref Guid classId, uint index, ref DeviceInterface item);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceInterfaceDetail(nint set, ref DeviceInterface item, nint detail, uint size, out uint required, ref DeviceInfo info);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern bool SetupDiGetDeviceInstanceId(nint set, ref DeviceInfo info, StringBuilder id, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceRegistryProperty(nint set, ref DeviceInfo info, uint property, out uint kind, byte[] buffer, uint size, out uint required);
    [DllImport("setupapi.dll")] internal static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[]? input, uint inputSize, byte[]? output, uint outputSize, out uint returned, nint overlapped);
    public static List<Disk> Enumerate()
    {
        var disk = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
        // The info set must be freed with SetupDiDestroyDeviceInfoList, which the finally below
        // does; a return of -1 throws with the last Win32 error.
        var set = SetupDiGetClassDevs(ref disk, null, IntPtr.Zero, 0x12);
        if (set == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var found = new List<Disk>();
            // The index counts up until enumeration fails. Error 259 ends the loop normally; any
            // other error throws and discards the disks found so far.
            for (uint index = 0; ; index++)
            {
                var interfaceData = new DeviceInterface { Size = (uint)Marshal.SizeOf<DeviceInterface>() };
                if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref disk, index, ref interfaceData))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 259) break;
                    throw new Win32Exception(error);
                }
                var info = new DeviceInfo { Size = (uint)Marshal.SizeOf<DeviceInfo>() };
                // This first call passes no buffer only to learn the required detail size, so its
                // failure is expected and ignored; sizes under 8 skip the entry.
                SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, IntPtr.Zero, 0, out uint needed, ref info);
                if (needed < 8) continue;
                // The checked cast throws on sizes beyond int instead of wrapping.
                var detail = Marshal.AllocHGlobal(checked((int)needed));
                try
                {
                    // The detail buffer begins with its own size field, which must be set to the
                    // value for the current pointer width; the device path string follows at
                    // offset 4.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, detail, needed, out _, ref info)) continue;
                    // A path that cannot be opened is skipped; using disposes the handle at the
                    // end of each iteration, before FreeHGlobal runs.
                    using var handle = Open(Marshal.PtrToStringUni(detail + 4)!);
                    if (handle.IsInvalid) continue;
                    // Only disks answering this query with at least 12 bytes are kept; bytes 4–7
                    // hold the disk number stored in the record.
                    var number = Query(handle, 0x2d1080, 12);
                    if (number is not { Length: >= 12 }) continue;
                    var id = new StringBuilder(512);
                    if (!SetupDiGetDeviceInstanceId(set, ref info, id, (uint)id.Capacity, out _)) continue;
                    var hotPlugInfo = Query(handle, 0x2d0c14, 8);
                    // Sends 12 zeroed input bytes. The uint at offset 28 of a reply of at least 32
                    // bytes selects the bus name; otherwise the bus is "Desconocido".
                    var descriptor = Query(handle, 0x2d1400, 4096, new byte[12]);
                    var bus = descriptor is { Length: >= 32 } ? BusName(BitConverter.ToUInt32(descriptor, 28)) : "Desconocido";
                    // A disk counts as hot-plug if descriptor byte 10 is nonzero, or if the other
                    // reply has byte 4 or byte 6 nonzero. && binds tighter than ||, so each side
                    // is judged on its own, and a missing reply counts as false.
                    bool hot = descriptor is { Length: >= 11 } && descriptor[10] != 0 || hotPlugInfo is { Length: >= 7 } && (hotPlugInfo[4] != 0 || hotPlugInfo[6] != 0);
                    // The name falls back from property 12 to property 0, then to the instance id.
                    var name = ReadName(set, ref info, 12) ?? ReadName(set, ref info, 0) ?? id.ToString();
                    found.Add(new Disk(id.ToString(), name, bus, BitConverter.ToUInt32(number, 4), hot));
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
            return found;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }
    internal static string? ReadName(nint set, ref DeviceInfo info, uint property)
    {
        // Values longer than 2048 bytes make the call fail and return null. Otherwise the reported
        // byte count is decoded as UTF-16 and trailing NULs are trimmed.
        var buffer = new byte[2048];
        if (!SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, (uint)buffer.Length, out uint bytes)) return null;
        return Encoding.Unicode.GetString(buffer, 0, (int)bytes).TrimEnd('\0');
    }
    public static uint[] DiskNumbers(string volumePath)
    {
        // Trailing backslashes are cut so a root such as \\.\E:\ is opened as \\.\E:; an open
        // failure yields an empty array.
        using var handle = Open(volumePath.TrimEnd('\\'));
        if (handle.IsInvalid) return [];
        var extents = Query(handle, 0x560000, 64 * 1024);
        if (extents is { Length: >= 32 })
        {
            // Reply layout: a count at offset 0, then 24-byte entries from offset 8, each starting
            // with a disk number. The count is used only if that many entries fit; a 32-byte reply
            // holds (32-8)/24 = 1 entry, and the uint cast rejects negative counts.
            int count = (int)BitConverter.ToUInt32(extents, 0);
            if ((uint)count <= (extents.Length - 8) / 24) return Enumerable.Range(0, count).Select(i => BitConverter.ToUInt32(extents, 8 + i * 24)).Distinct().ToArray();
        }
        // When the extent reply is missing, too short, or has a count that does not fit, this
        // single-number query is used instead; no answer gives an empty array.
        var number = Query(handle, 0x2d1080, 12);
        return number is { Length: >= 12 } ? [BitConverter.ToUInt32(number, 4)] : [];
    }
    /// <summary>
    /// Opens with an access mask of 0, so only queries are sent; failure shows as an invalid
    /// handle, which callers check rather than catch.
    /// </summary>
    static SafeFileHandle Open(string path) => CreateFile(path, 0, 7, IntPtr.Zero, NativeMethods.OpenExisting, 0, IntPtr.Zero);
    static byte[]? Query(SafeFileHandle handle, uint code, int capacity, byte[]? input = null)
    {
        var output = new byte[capacity];
        // The output buffer is sized to capacity; a reply that does not fit makes the call fail
        // and yields null.
        return DeviceIoControl(handle, code, input, (uint)(input?.Length ?? 0), output, (uint)output.Length, out uint bytes, IntPtr.Zero) ? output[..(int)bytes] : null;
    }
    /// <summary>
    /// Unlisted codes map to "Desconocido", the same text used when no reply is available.
    /// </summary>
    static string BusName(uint type) => type switch { 1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "FireWire", 7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC", 17 => "NVMe", 19 => "UFS", _ => "Desconocido" };
    internal record Disk(string Id, string Name, string Bus, uint Number, bool HotPlug);
}
