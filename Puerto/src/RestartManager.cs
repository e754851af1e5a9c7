using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Puerto;

/// <summary>
/// A process found holding a file open on a volume, with the path of that file.
/// </summary>
internal record VolumeBlocker(uint Pid, long Started, string Name, uint Type, uint Session, string Path)
{
    public string Display => $"{Name} (PID {Pid})";
    public string Executable { get; init; } = "";
    public string ExecutableDisplay => Executable.Length == 0 ? "Ruta no disponible" : Executable;
    public bool MayWrite { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public nuint NativeHandle { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public nint NativeObject { get; init; }
    // ⚙ for services, Explorer and critical processes, ▣ for everything else.
    public string Symbol => Type is 3 or 4 or 1000 ? "⚙" : "▣";
}

/// <summary>
/// Asks the Restart Manager which processes hold a file open on a volume,
/// and closes such a process on request.
/// </summary>
internal static class RestartManager
{
    /// <summary>
    /// Limited query access is enough for IsProcessCritical.
    /// </summary>
    const uint QueryLimitedInformation = 0x1000;
    const int ErrorMoreData = 234;
    const int ErrorAccessDenied = 5;

    static string[]? systemProcessNames;

    /// <summary>
    /// Whether Windows confirms that the process is not marked critical.
    /// </summary>
    internal static bool IsNonCritical(Process process)
    {
        using var handle = OpenProcess(QueryLimitedInformation, false, (uint)process.Id);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // If IsProcessCritical fails, the process counts as critical.
        return IsProcessCritical(handle, out var critical) && !critical;
    }

    public static VolumeBlocker[] Identify(string path, Device device)
    {
        // NT device paths (\Device\HarddiskVolume3\...) are rebased onto the
        // matching volume's root so they can be checked against the device.
        if (path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var volume in device.Volumes)
            {
                var target = new StringBuilder(1024);
                var id = volume.Id.TrimEnd('\\');
                if (id.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) &&
                    QueryDosDevice(id[4..], target, target.Capacity) != 0)
                {
                    // QueryDosDevice returns a list of names separated by nulls, and only the
                    // first is used; the trailing backslash stops \Device\HarddiskVolume3 from
                    // matching \Device\HarddiskVolume30.
                    var nt = target.ToString().Split('\0')[0] + '\\';
                    if (path.StartsWith(nt, StringComparison.OrdinalIgnoreCase))
                    {
                        path = Path.Combine(volume.Root, path[nt.Length..]);
                        break;
                    }
                }
            }
        }
        // An NT path that matched no volume is still not fully qualified, so it ends here.
        if (!Path.IsPathFullyQualified(path))
        {
            return [];
        }
        // Normalizing removes ".." segments before the root prefix checks.
        path = Path.GetFullPath(path);

        // Only an existing file under a root or mount point of one of the
        // device's volumes is worth a session.
        if (!File.Exists(path) || !device.Volumes.Any(volume =>
                volume.MountPaths.Append(volume.Root).Any(root => OnVolume(path, volume, root))))
        {
            return [];
        }

        // The buffer has room for the session key Windows writes back.
        if (RmStartSession(out var session, 0, new StringBuilder(33)) != 0)
        {
            return [];
        }
        try
        {
            if (RmRegisterResources(session, 1, [path], 0, nint.Zero, 0, nint.Zero) != 0)
            {
                return [];
            }

            // A first call without a buffer asks how many entries there are;
            // more than 1024 is not trusted.
            var count = 0u;
            // With no buffer, RmGetList reports ErrorMoreData only when some process holds the
            // file; success here means no holders, which also ends up empty.
            if (RmGetList(session, out var needed, ref count, null, out _) != ErrorMoreData || needed > 1024)
            {
                return [];
            }
            var entries = new ProcessInfo[needed];
            // The second call writes how many entries it filled back into count, and the list can
            // shrink between calls, so only that many are taken.
            count = needed;
            return RmGetList(session, out _, ref count, entries, out _) == 0
                ? entries.Take((int)count).Select(entry => new VolumeBlocker(
                    entry.Process.Pid,
                    ((long)entry.Process.Started.dwHighDateTime << 32) | (uint)entry.Process.Started.dwLowDateTime,
                    entry.Name,
                    entry.Type,
                    entry.Session,
                    path)
                { Executable = Executable(entry.Process.Pid) })
                    .ToArray()
                : [];
        }
        finally
        {
            // Every return after a successful start still ends the session.
            RmEndSession(session);
        }
    }

    /// <summary>
    /// The path of the image a process is running from, or empty when
    /// Windows won't say.
    /// </summary>
    internal static string Executable(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            // Access errors and a process that has exited both end in an empty path.
            return process.MainModule?.FileName ?? "";
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Whether a path lies under the given root of a volume that is still
    /// current, without passing through a reparse point on the way.
    /// </summary>
    internal static bool OnVolume(string path, Volume volume, string root)
    {
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Storage.Current(volume with { Root = root }))
        {
            return false;
        }

        // A reparse point anywhere between the root and the file stops the match.
        for (var current = path; current.Length > root.Length; current = Path.GetDirectoryName(current) ?? root)
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                {
                    return false;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An unreadable step on the path counts as not on the volume.
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Windows core processes that are never closed, matched by name.
    /// </summary>
    static bool ReservedProcess(string name) =>
        (systemProcessNames ??= ["winlogon", "csrss", "services", "lsass", "dwm", "wininit", "svchost", "system", "registry"])
            .Contains(Path.GetFileNameWithoutExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Safe to close: an application, service or console process that is not
    /// a Windows core process nor this one, and has a start time and a path
    /// to identify it by.
    /// </summary>
    public static bool CanClose(VolumeBlocker blocker) =>
        blocker.Type is <= 3 or 5 &&
        blocker.Pid > 4 && blocker.Pid != Environment.ProcessId &&
        blocker.Started > 0 &&
        blocker.Path.Length > 0 &&
        !ReservedProcess(blocker.Name);

    /// <summary>
    /// Ask an application to close itself (letting it prompt about unsaved
    /// work), or kill it when requested; re-checks the pid still names the
    /// process that was identified, so a recycled one is never touched.
    /// <paramref name="allSessions"/> lets the caller reach a process in
    /// another session.
    /// </summary>
    public static async Task Close(VolumeBlocker blocker, Device device, bool force, bool allSessions = false)
    {
        using var process = Process.GetProcessById((int)blocker.Pid);
        using var own = Process.GetCurrentProcess();
        // Without allSessions, a process in another session is refused
        // before its handle is used for anything.
        if (!allSessions && process.SessionId != own.SessionId)
        {
            // The other-session check comes before the process handle is used for anything else.
            throw new Win32Exception(ErrorAccessDenied);
        }
        // Refused when the blocker itself fails CanClose, or when neither a fresh Restart Manager
        // query nor a fresh scan still shows this pid, start time and file as a closeable holder.
        if (!CanClose(blocker) ||
            !Identify(blocker.Path, device).Any(current => current.Pid == blocker.Pid &&
                current.Started == blocker.Started &&
                current.Path.Equals(blocker.Path, StringComparison.OrdinalIgnoreCase) &&
                CanClose(current)) &&
            !OpenVolumeFiles.Scan(device, blocker.Pid, default, allSessions, false)
                .Any(current => current.Pid == blocker.Pid &&
                    current.Started == blocker.Started &&
                    current.Path.Equals(blocker.Path, StringComparison.OrdinalIgnoreCase) &&
                    CanClose(current)))
        {
            // Without allSessions the refusal looks like a plain access error, the same one used
            // for another session.
            if (!allSessions)
            {
                throw new Win32Exception(ErrorAccessDenied);
            }
            throw new InvalidOperationException("El proceso ya no se confirma como bloqueador de este volumen o está protegido.");
        }
        // The pid may have been reused since the scan, so the live start time must equal the
        // Restart Manager start time (both UTC FILETIME ticks) before anything is sent to the
        // process.
        if (process.HasExited || process.StartTime.ToUniversalTime().ToFileTimeUtc() != blocker.Started ||
            ReservedProcess(process.ProcessName))
        {
            throw new InvalidOperationException("El proceso cambió o pertenece al sistema.");
        }
        if (!IsNonCritical(process))
        {
            throw new InvalidOperationException("Windows no permite comprobar que ese proceso pueda cerrarse.");
        }
        if (force)
        {
            process.Kill();
        }
        else if (!process.CloseMainWindow())
        {
            throw new InvalidOperationException("La aplicación no tiene una ventana que acepte una solicitud de cierre.");
        }
        // A save prompt can keep the application open past five seconds, and that is reported to
        // the caller as an error.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            throw new InvalidOperationException("La aplicación sigue abierta. Revisa si tiene una solicitud de guardado pendiente.");
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Service;
        public uint Type;
        public uint Status;
        public uint Session;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    struct UniqueProcess
    {
        public uint Pid;
        public System.Runtime.InteropServices.ComTypes.FILETIME Started;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmStartSession(out uint session, uint flags, StringBuilder key);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint session, uint fileCount, string[] files,
        uint processCount, nint processes, uint serviceCount, nint services);
    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint session, out uint needed, ref uint count,
        [Out] ProcessInfo[]? processes, out uint reason);
    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint session);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern uint QueryDosDevice(string name, StringBuilder target, int capacity);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool IsProcessCritical(Microsoft.Win32.SafeHandles.SafeProcessHandle handle,
        [MarshalAs(UnmanagedType.Bool)] out bool critical);
}

internal sealed class EjectBlockedException(string message, VolumeBlocker[] blockers,
    int? veto = null, string fileHint = "", string vetoName = "") : InvalidOperationException(message)
{
    public VolumeBlocker[] Blockers { get; } = blockers;
    /// <summary>The veto code Windows reported when the device refused.</summary>
    public int? Veto { get; } = veto;
    public string FileHint { get; } = fileHint;
    /// <summary>The rendered name of <see cref="Veto"/>, pre-computed.</summary>
    public string VetoName { get; } = vetoName;
    /// <summary>Whether a process scan can explain this veto.</summary>
    public bool CanScan => Veto is 0 or 2 or 3 or 4 or 5 or 6 or 7 or 12;
}
