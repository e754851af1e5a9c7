/*
 * A WPF one-way converter that turns an executable path into a frozen 20×20 icon image. Each
 * instance caches up to 128 paths and falls back to the generic application icon.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Puerto;

internal sealed class ProcessIconConverter : IValueConverter
{
    private readonly Dictionary<string, ImageSource> icons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ImageSource fallback = MakeSource(System.Drawing.SystemIcons.Application.Handle);
    private static ImageSource MakeSource(nint handle)
    {
        var source = Imaging.CreateBitmapSourceFromHIcon(handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(20, 20));
        // Freezing makes the image unchangeable and usable from other threads.
        source.Freeze();
        return source;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-strings, relative paths, UNC paths and missing files get the fallback without being
        // cached.
        if (value is not string path || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(path)) return fallback;
        if (icons.TryGetValue(path, out var cached)) return cached;
        ImageSource result = fallback;
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            // If extraction fails or returns null, result stays as the fallback.
            if (icon is not null) result = MakeSource(icon.Handle);
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or Win32Exception or ExternalException) { }
        // Past 128 entries, new paths are still converted but not stored. A failed path caches the
        // fallback.
        if (icons.Count < 128) icons[path] = result;
        return result;
    }

    /// <summary>
    /// Converting back is not supported, so the binding source is left unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
