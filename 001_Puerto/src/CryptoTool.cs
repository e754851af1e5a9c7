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

internal static class NetworkDrive
{
    /// <summary>
    /// Reads "E", "E:" or "E:\" as "E:". Anything else is not a letter and is returned as given.
    /// </summary>
    internal static bool IsFormatted(string value, out string letter)
    {
        var text = value.Trim().TrimEnd('\\').TrimEnd(':');
        var isLetter = text.Length == 1 && char.IsAsciiLetter(text[0]);
        letter = isLetter ? char.ToUpperInvariant(text[0]) + ":" : value;
        return isLetter;
    }
}
