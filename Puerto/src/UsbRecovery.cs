using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Puerto;

/// <summary>
/// A USB device Puerto ejected. Without a port it cannot be reconnected, and Status says why.
/// </summary>
internal sealed record EjectedUsb(Device Device, UsbPortIdentity? Port, string Status = "Expulsado · sigue conectado")
{
    /// <summary>Set once a refresh no longer lists the device.</summary>
    public bool SeenAbsent { get; set; }
}

/// <summary>
/// The USB device node a disk hangs from (PhysicalId), with the hub it sits on and its port number
/// there.
/// </summary>
internal sealed record UsbPortIdentity(string PhysicalId, string ParentId, uint Address);

/// <summary>The USB device nodes above a device, nearest first.</summary>
internal sealed record UsbTopology(string[] ParentIds);

internal sealed record DeviceNode(string NodeId);

internal sealed record DeviceNotice(Device Device, MainWindow.UsbChange Change);

/// <summary>
/// Reads where an ejected USB device sits in the Windows device tree, so it can be restarted
/// while it is still plugged in.
/// </summary>
internal static class UsbPortRecovery
{
    const int NoSuchDevNode = 0xD; // CR_NO_SUCH_DEVNODE
    const uint Address = 0x1D; // CM_DRP_ADDRESS, the port number on the parent hub

    static string? InstanceId(uint node)
    {
        var id = new StringBuilder(512);
        return Storage.CM_Get_Device_ID(node, id, id.Capacity, 0) == 0 ? id.ToString() : null;
    }

    static bool IsUsbDevice(string id) => id.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase)
        && !id.Contains("&MI_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The eject node is normally the USB device itself; otherwise the nearest USB device above
    /// the disk is used.
    /// </summary>
    internal static UsbPortIdentity Capture(Device device)
    {
        var usb = IsUsbDevice(device.EjectId) ? device.EjectId
            : Topology(device.Id).ParentIds.FirstOrDefault(IsUsbDevice)
              ?? throw new IOException("Windows no indica a qué puerto USB está conectado el dispositivo.");
        uint size = 4;
        if (DeviceControl.CM_Locate_DevNode(out var node, usb, 0) != 0 || Storage.CM_Get_Parent(out var parent, node, 0) != 0
            || InstanceId(parent) is not { } hub
            || Storage.CM_Get_DevNode_Registry_Property(node, Address, out _, out var address, ref size, 0) != 0)
            throw new IOException("Windows no pudo leer el puerto USB del dispositivo.");
        return new UsbPortIdentity(usb, hub, address);
    }

    internal static UsbTopology Topology(string id)
    {
        var parents = new List<string>();
        if (DeviceControl.CM_Locate_DevNode(out var node, id, 0) == 0)
            while (Storage.CM_Get_Parent(out var parent, node, 0) == 0 && InstanceId(parent) is { } parentId)
            {
                if (parentId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) parents.Add(parentId);
                node = parent;
            }
        return new UsbTopology([.. parents]);
    }

    /// <summary>
    /// An ejected device stays in the tree while it is plugged in; once it is unplugged Windows
    /// reports no such node.
    /// </summary>
    internal static UsbPortPresence CheckPresence(UsbPortIdentity port) =>
        DeviceControl.CM_Locate_DevNode(out _, port.PhysicalId, 0) switch
        {
            0 => UsbPortPresence.Present,
            NoSuchDevNode => UsbPortPresence.Removed,
            _ => UsbPortPresence.Unknown
        };

    /// <summary>
    /// The same USB node, or a node at the same port of the same hub when Windows gave the device
    /// a new instance id.
    /// </summary>
    internal static bool MatchesReturnedDevice(Device device, UsbPortIdentity port)
    {
        try
        {
            var current = Capture(device);
            return current.PhysicalId.Equals(port.PhysicalId, StringComparison.OrdinalIgnoreCase)
                || current.ParentId.Equals(port.ParentId, StringComparison.OrdinalIgnoreCase) && current.Address == port.Address;
        }
        catch (IOException) { return false; }
    }
}

/// <summary>
/// Device actions Windows performs through pnputil.exe.
/// </summary>
internal static class DeviceControl
{
    internal const string RebootNotice = "Windows necesita reiniciarse para completar la reconexión.";

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNode", CharSet = CharSet.Unicode)]
    internal static extern int CM_Locate_DevNode(out uint node, string? id, uint flags);

    /// <summary>
    /// A device with an eject node, or a USB peripheral listed for reference. Disks without an
    /// eject node, the system disk among them, are never offered.
    /// </summary>
    internal static bool CanDisable(Device device) => device.EjectId.Length > 0
        || device.InventoryOnly && device.Volumes.Length == 0 && device.Id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The node to act on, or null when Windows no longer has it. Without present, a node kept
    /// for an absent device (CM_LOCATE_DEVNODE_PHANTOM) is found too.
    /// </summary>
    internal static DeviceNode? Prepare(Device device, bool present)
    {
        var id = device.EjectId.Length > 0 ? device.EjectId : device.Id;
        return CM_Locate_DevNode(out _, id, present ? 0u : 1u) == 0 ? new DeviceNode(id) : null;
    }

    internal static async Task<PnpResult> RunPnp(params string[] args)
    {
        // pnputil needs administrator rights to restart, disable or scan; an unelevated app runs it
        // through the "runas" verb, which cannot redirect output, so only the exit code comes back.
        var elevated = Environment.IsPrivilegedProcess;
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe"))
        {
            UseShellExecute = !elevated,
            Verb = elevated ? "" : "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            RedirectStandardOutput = elevated,
            RedirectStandardError = elevated
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Process.Start reports error 1223 when the elevation prompt is declined.
            throw new IOException("Cambio cancelado. No se concedió el permiso de administrador.", ex);
        }
        using var _ = process;
        var output = elevated ? process.StandardOutput.ReadToEndAsync() : Task.FromResult("");
        var error = elevated ? process.StandardError.ReadToEndAsync() : Task.FromResult("");
        await process.WaitForExitAsync();
        var text = (await output + await error).Trim();
        // 3010 is ERROR_SUCCESS_REBOOT_REQUIRED: done, but it takes effect after a restart.
        return process.ExitCode switch
        {
            0 => PnpResult.Completed,
            3010 => PnpResult.RestartRequired,
            _ => throw new IOException(text.Length > 0 ? text : $"pnputil.exe terminó con el código {process.ExitCode}.")
        };
    }
}

/// <summary>
/// Lists the USB peripherals that are not storage, for reference only.
/// </summary>
internal static class UsbInventory
{
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint SetupDiGetClassDevs(nint classId, string? enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DiskInventory.DeviceInfo info);

    /// <summary>
    /// Present devices of the USB enumerator, leaving out the given disks and the USB nodes above
    /// them, root hubs, hubs (compatible id USB\Class_09) and the interfaces of composite devices
    /// (&amp;MI_), so each peripheral is listed once.
    /// </summary>
    public static Device[] List(IEnumerable<string> diskIds)
    {
        var storage = diskIds.SelectMany(id => UsbPortRecovery.Topology(id).ParentIds.Append(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // 0x6 combines DIGCF_PRESENT and DIGCF_ALLCLASSES.
        var set = SetupDiGetClassDevs(0, "USB", 0, 0x6);
        if (set == -1) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var found = new List<Device>();
            var info = new DiskInventory.DeviceInfo { Size = (uint)Marshal.SizeOf<DiskInventory.DeviceInfo>() };
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref info); index++)
            {
                var builder = new StringBuilder(512);
                if (!DiskInventory.SetupDiGetDeviceInstanceId(set, ref info, builder, (uint)builder.Capacity, out _)) continue;
                var id = builder.ToString();
                if (storage.Contains(id) || id.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase)
                    || id.Contains("&MI_", StringComparison.OrdinalIgnoreCase)
                    || (DiskInventory.ReadName(set, ref info, 2) ?? "").Contains(@"USB\Class_09", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Friendly name (12), then device description (0), then the instance id.
                found.Add(new Device(id, DiskInventory.ReadName(set, ref info, 12) ?? DiskInventory.ReadName(set, ref info, 0) ?? id, "USB", "", [])
                    { InventoryOnly = true });
            }
            return [.. found];
        }
        finally { DiskInventory.SetupDiDestroyDeviceInfoList(set); }
    }
}
