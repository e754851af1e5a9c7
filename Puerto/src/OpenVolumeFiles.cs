/*
 * Finds processes holding open files on a device's volumes. Scan takes a system-wide handle
 * snapshot and learns the object kind of files from this process's own handle to its executable.
 * It then duplicates each matching foreign handle, resolves its final path and keeps those under a
 * selected volume as VolumeBlocker entries. Owner process handles are cached per pid and disposed
 * at the end. RenameReleasedFile moves a file within its directory only while the file still lies
 * on one of the device's volumes.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Puerto;

internal static class OpenVolumeFiles
{
    internal static void RenameReleasedFile(Device device, string path, string target)
    {
        // The target must be in the same directory, and the source must be on a volume root or
        // mount path according to RestartManager.OnVolume.
        if (!string.Equals(Path.GetDirectoryName(path), Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase) ||
            !device.Volumes.Any(volume => volume.MountPaths.Append(volume.Root).Any(root => RestartManager.OnVolume(path, volume, root))))
            throw new IOException("El archivo ya no pertenece a la carpeta del volumen seleccionado.");
        // Passing false makes the move throw if the target already exists.
        File.Move(path, target, false);
    }

    public static VolumeBlocker[] Scan(Device device, uint? onlyPid = null, CancellationToken cancellation = default, bool allSessions = false,
        bool includeEveryHandle = false)
    {
        if (!Environment.Is64BitProcess || device.Volumes.Length == 0) return [];
        // Only volume-GUID ids that Storage.Current accepts are matched.
        var volumes = device.Volumes.Where(volume => volume.Id.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) && Storage.Current(volume)).ToArray();
        if (volumes.Length == 0) return [];

        using var process = Process.GetCurrentProcess();
        // This handle is opened only so its value can be found in the snapshot below.
        using var executable = File.OpenHandle(Environment.ProcessPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var size = 1u << 20;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            while (true)
            {
                var status = NtQuerySystemInformation(64, buffer, size, out var needed);
                if (status == 0) break;
                // Any status other than 0xC0000004, or a need beyond 64 MB, gives an empty result.
                if (status != unchecked((int)0xC0000004) || size >= 64u << 20 || needed > (64u << 20)) return [];
                // For example, with size 1 MB and needed 3 MB, the buffer becomes 3 MB. With
                // needed 0, it becomes 2 MB.
                size = Math.Min(64u << 20, Math.Max(size * 2, needed));
                buffer = Marshal.ReAllocHGlobal(buffer, (nint)size);
            }
            var recordSize = Marshal.SizeOf<HandleEntry>();
            // Entries begin 16 bytes in, and the leading 64-bit value is their count.
            HandleEntry Get(int i) => Marshal.PtrToStructure<HandleEntry>(buffer + 16 + i * recordSize);
            // The count is clamped to the entries that fit in the buffer.
            var count = (int)Math.Min(Marshal.ReadInt64(buffer), (size - 16) / recordSize);
            var fileKind = (ushort)0;
            for (var index = 0; index < count; index++)
            {
                var entry = Get(index);
                // The entry for this process's executable handle supplies the file kind. Without
                // it, Scan returns nothing.
                if ((nint)entry.Pid != process.Id || (nint)entry.Value != executable.DangerousGetHandle()) continue;
                fileKind = entry.Kind; break;
            }
            if (fileKind == 0) return [];
            var owners = new Dictionary<uint, SafeKernelHandle?>();
            var blockers = new List<VolumeBlocker>();
            var finalPath = new StringBuilder(1024);
            var watch = Stopwatch.StartNew();
            try
            {
                // The loop stops at 4 seconds, or 12 with allSessions, at 256 blockers, or on
                // cancellation.
                var limit = allSessions ? 12000 : 4000;
                var index = 0;
                for (; index < count && blockers.Count < 256 && watch.ElapsedMilliseconds < limit; index++)
                {
                    var entry = Get(index);
                    if (cancellation.IsCancellationRequested) break;
                    // This skips other kinds, this process, and pids beyond int range, which
                    // GetProcessById cannot take.
                    if (entry.Kind != fileKind || (nint)entry.Pid == process.Id || entry.Pid > int.MaxValue) continue;
                    if (onlyPid is not null && entry.Pid != onlyPid.Value) continue;
                    var pid = (uint)entry.Pid;
                    // Each pid is opened once, and a null result is cached so that process is not
                    // retried.
                    if (!owners.TryGetValue(pid, out var source)) owners[pid] = source = OpenFileOwner(pid, allSessions ? null : process.SessionId);
                    if (source is null || !DuplicateHandle(source, (nint)entry.Value, GetCurrentProcess(), out var duplicated, 0, false, 2)) continue;
                    using (duplicated)
                    {
                        // Only file type 1 is queried for a path.
                        if (GetFileType(duplicated) != 1) continue;
                        var result = GetFinalPathNameByHandle(duplicated, finalPath, (uint)finalPath.Capacity, 9);
                        // A result of 0 is a failure, and a result at or above capacity means the
                        // path did not fit. Both cases skip the handle.
                        if (result is 0 || result >= finalPath.Capacity) continue;
                        var full = finalPath.ToString();
                        // This matches a path under a volume id, or the id itself without its
                        // trailing backslash.
                        var volume = volumes.FirstOrDefault(item => full.StartsWith(item.Id, StringComparison.OrdinalIgnoreCase) || full.Equals(item.Id.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                        if (volume is null) continue;

                        // For example, \\?\Volume{x}\a\b.txt under id \\?\Volume{x}\ becomes Root
                        // plus a\b.txt.
                        var file = full.Length <= volume.Id.Length ? volume.Root : Path.Combine(volume.Root, full[volume.Id.Length..]);
                        // Any of these access bits marks the handle as possibly writing.
                        var write = (entry.Access & 0x50000006) is not 0;
                        if (!includeEveryHandle)
                        {
                            // Without includeEveryHandle, each pid and path is kept once, and a
                            // later writable handle upgrades MayWrite.
                            var existingIndex = blockers.FindIndex(item => item.Pid == pid && item.Path.Equals(file, StringComparison.OrdinalIgnoreCase));
                            if (existingIndex >= 0)
                            {
                                if (write) blockers[existingIndex] = blockers[existingIndex] with { MayWrite = true };
                                continue;
                            }
                        }
                        // Describe returns null when the process has exited, and the handle is
                        // then dropped.
                        if (Describe(pid, file) is { } blocker) blockers.Add(blocker with { NativeHandle = entry.Value, NativeObject = entry.Object, MayWrite = write });
                    }
                }
                // A full inventory that stopped early, by time, the 256 limit or cancellation,
                // throws instead of returning a partial list.
                if (includeEveryHandle && index < count) throw new IOException("El inventario de archivos abiertos no pudo completarse.");
                return [.. blockers];
            }
            finally
            {
                // Owner handles are disposed even when the inventory throws.
                foreach (var item in owners.Values) item?.Dispose();
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static SafeKernelHandle? OpenFileOwner(uint pid, int? session)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            if (session is not null && process.SessionId != session.Value) return null;
            var handle = OpenProcess(0x0040, false, pid);
            if (!handle.IsInvalid) return handle;
            // An invalid handle is disposed. The caught exceptions cover processes that have
            // exited or cannot be read, and all of them give null.
            handle.Dispose();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { }
        return null;
    }

    private static VolumeBlocker? Describe(uint pid, string file)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            // The start time is stored as a UTC file time.
            return new(pid, process.StartTime.ToUniversalTime().ToFileTimeUtc(), process.ProcessName, 5, (uint)process.SessionId, file) { Executable = RestartManager.Executable(pid) };
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { return null; }
    }

    /// <summary>
    /// Zero and -1 count as invalid, and release calls CloseHandle.
    /// </summary>
    private sealed class SafeKernelHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => CloseHandle(handle);
    }

    /// <summary>
    /// Entries are read at 16 plus index times this marshaled size, so the field order must match
    /// the snapshot records.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HandleEntry
    {
        public nint Object;
        public nuint Pid, Value;
        public uint Access;
        public ushort Creator, Kind;
        public uint Attributes, Reserved;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass, nint data, uint length, out uint needed);
    [DllImport("kernel32.dll")]
    private static extern SafeKernelHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")]
    private static extern bool DuplicateHandle(SafeKernelHandle process, nint source, nint destination, out SafeFileHandle copy, uint access, bool inherit, uint options);
    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(SafeFileHandle handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
