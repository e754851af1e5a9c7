using System.Diagnostics;
using System.IO;

namespace Puerto;

/// <summary>
/// Finds TrueCrypt in its usual install folders and starts it to mount or dismount a container.
/// </summary>
internal static class CryptoTool
{
    internal static string? Locate() =>
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "TrueCrypt", "TrueCrypt.exe"))
            .FirstOrDefault(File.Exists);

    /// <summary>
    /// Mounts the container with /v "container" /l X /q, or dismounts with /d X /q when container
    /// is null. Without a letter TrueCrypt picks one when mounting and dismounts all volumes.
    /// </summary>
    internal static void Run(string tool, string letter, string? container)
    {
        var drive = letter.Trim().TrimEnd('\\').TrimEnd(':');
        var start = new ProcessStartInfo(tool) { UseShellExecute = false };
        if (container != null)
        {
            start.ArgumentList.Add("/v");
            start.ArgumentList.Add(container);
            if (drive.Length > 0) start.ArgumentList.Add("/l");
        }
        else
            start.ArgumentList.Add("/d");
        if (drive.Length > 0) start.ArgumentList.Add(drive);
        start.ArgumentList.Add("/q");
        using (Process.Start(start)) { }
    }
}
