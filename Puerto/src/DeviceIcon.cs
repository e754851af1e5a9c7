using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Puerto;

/// <summary>The image a user picked for a device, kept as PNG bytes in its preferences.</summary>
internal static class DeviceIcon
{
    /// <summary>Null when there is no image or the bytes are not one WPF can read.</summary>
    internal static BitmapSource? Decode(byte[]? data)
    {
        if (data is not { Length: > 0 }) return null;
        try
        {
            var image = BitmapFrame.Create(new MemoryStream(data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or IOException) { return null; }
    }

    /// <summary>Reads an image file and returns it as a 32 px PNG.</summary>
    internal static byte[] Import(string path)
    {
        using var stream = new MemoryStream();
        var result = ThemedIcons.Render(File.ReadAllBytes(path), stream);
        if (result != ThemedRender.Ok)
            throw new InvalidDataException(result == ThemedRender.TooLarge
                ? "Solo se admiten imágenes hasta 8 megabytes." : "El archivo no es una imagen válida.");
        return stream.ToArray();
    }
}

internal enum ThemedRender { Ok, TooLarge, Invalid }

internal static class ThemedIcons
{
    const int MaximumBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Decodes the image and writes it into output as a PNG scaled to fit 32×32 pixels.
    /// </summary>
    internal static ThemedRender Render(byte[] data, Stream output)
    {
        if (data.Length > MaximumBytes) return ThemedRender.TooLarge;
        BitmapSource source;
        try { source = BitmapFrame.Create(new MemoryStream(data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or IOException) { return ThemedRender.Invalid; }
        var scale = 32d / Math.Max(source.PixelWidth, source.PixelHeight);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(source, new ScaleTransform(scale, scale))));
        encoder.Save(output);
        return ThemedRender.Ok;
    }
}
