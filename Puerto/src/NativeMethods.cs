using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Puerto;

/// <summary>
/// kernel32 calls used by the profile editor's path probe.
/// </summary>
internal static class NativeMethods
{
    internal const uint ReadWriteShare = 0x00000003, OpenExisting = 3, BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
}
