/*
 * Declares the product's display name and small internal enums for tray state, USB port presence
 * and device-change results.
 */
namespace Puerto;

public static class Brand
{
    public const string Name = "USB Extracción segura";
}

internal enum TrayState { Ready, Empty, Scanning, Recovery, ReadyWithRecovery, Update }

internal enum UsbPortPresence { Unknown, Present, Removed }

internal enum PnpResult { Completed, RestartRequired }
