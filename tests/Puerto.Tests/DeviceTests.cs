/*
 * Checks device image scaling and its size and format limits, the lookup of named glyphs, which
 * devices may be disabled, and when a USB port can be recorded for recovery. Png builds a uniform
 * PNG in memory at a chosen size, so the render path runs without any image files.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Puerto.Tests;

/// <summary>Device images, glyphs, letters and the device-tree rules behind recovery and disabling.</summary>
public sealed class DeviceTests
{
    static byte[] Png(int width, int height)
    {
        // Bgra32 uses four bytes per pixel, so every channel, alpha included, is set to 0x80.
        var pixels = new byte[width * height * 4];
        Array.Fill(pixels, (byte)0x80);
        var encoder = new PngBitmapEncoder();
        // The stride is width * 4, one row of Bgra32 pixels.
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    [Fact]
    public void DeviceImagesAreScaledAndChecked()
    {
        using var output = new MemoryStream();
        // A 64 by 48 input decodes as 32 by 24 after rendering, so the 4:3 aspect ratio is kept.
        Assert.Equal(ThemedRender.Ok, ThemedIcons.Render(Png(64, 48), output));
        var icon = DeviceIcon.Decode(output.ToArray())!;
        Assert.Equal((32, 24), (icon.PixelWidth, icon.PixelHeight));
        // One byte past 8 MiB returns TooLarge. Stream.Null takes the output because nothing
        // should be written for a refused input.
        Assert.Equal(ThemedRender.TooLarge, ThemedIcons.Render(new byte[8 * 1024 * 1024 + 1], Stream.Null));
        Assert.Equal(ThemedRender.Invalid, ThemedIcons.Render("no es una imagen"u8.ToArray(), Stream.Null));
        Assert.Null(DeviceIcon.Decode([1, 2, 3]));
        Assert.Null(DeviceIcon.Decode(null));
    }

    [Fact]
    public void GlyphsResolveOnlyKnownNames()
    {
        foreach (var name in new[] { "info", "stop", "disk", "settings", "play", "lock", "bell", "download", "refresh", "view", "open", "eject", "return", "network", "power", "usb" })
            Assert.False(Glyphs.Resolve(name)!.Bounds.IsEmpty, name);
        // A symbol character is not a known name, so the lookup returns null.
        Assert.Null(Glyphs.Resolve("⏏"));
    }

    [Fact]
    public void OnlyEjectableDevicesAndPeripheralsMayBeDisabled()
    {
        // Removable USB storage and an inventory-only USB peripheral may be disabled, while a SATA
        // disk may not.
        Assert.True(DeviceControl.CanDisable(new Device(@"USBSTOR\DISK", "Llave", "USB", @"USB\VID_1&PID_2\1", [])));
        Assert.True(DeviceControl.CanDisable(new Device(@"USB\VID_3&PID_4\5", "Ratón", "USB", "", []) { InventoryOnly = true }));
        Assert.False(DeviceControl.CanDisable(new Device(@"SCSI\DISK", "Sistema", "SATA", "", [])));
        // A device Windows does not list has no node to act on.
        Assert.Null(DeviceControl.Prepare(new Device(@"USB\VID_FFFF&PID_FFFF\NINGUNO", "Nada", "USB", "", []), true));
    }

    [Fact]
    public void APortIsCapturedOnlyForAUsbNode()
    {
        var device = new Device(@"SCSI\DISK&VEN_NINGUNO\0", "Disco", "SATA", "", []);
        // A non-USB id has no parent chain. As a result, Capture throws and no returned-device
        // identity matches the device.
        Assert.Empty(UsbPortRecovery.Topology(device.Id).ParentIds);
        Assert.Throws<IOException>(() => UsbPortRecovery.Capture(device));
        Assert.False(UsbPortRecovery.MatchesReturnedDevice(device, new UsbPortIdentity(@"USB\VID_1&PID_2\1", @"USB\ROOT_HUB30\1", 1)));
    }
}
