using System.ComponentModel;
using System.Windows;

namespace Puerto;

/// <summary>
/// The start of usbext. With --mount-local it is the elevated child that MountWithConsent starts
/// and only mounts; otherwise it runs the window, which stays alive in the tray while hidden.
/// </summary>
internal static class App
{
    [STAThread]
    internal static int Main(string[] args)
    {
        if (args is ["--mount-local", var id, var root, var target, var replace, var reserved])
            return MountLocal(id, root, target, replace == "1", reserved);
        // The Application must exist before MainWindow, whose constructor uses Application.Current.
        Application application = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        MainWindow window = new();
        // The window only hides while the tray icon is visible; its real close ends the app.
        window.Closed += (_, _) => application.Shutdown();
        application.Startup += async (_, _) => await window.StartAsync();
        return application.Run();
    }

    /// <summary>
    /// Returns the exit codes MountWithConsent reads: 0 done, 2 volume changed or gone,
    /// DriveLetterRestoreException.ExitCode, a Win32 error code, or 1 for any other refusal.
    /// </summary>
    internal static int MountLocal(string id, string root, string target, bool replace, string reserved)
    {
        try
        {
            Storage.Mount(new Volume(id, root, "", 0, 0), target, replace, reserved);
            return 0;
        }
        catch (DriveLetterRestoreException) { return DriveLetterRestoreException.ExitCode; }
        catch (Win32Exception error) { return error.NativeErrorCode; }
        catch (InvalidOperationException) { return 2; }
        catch (Exception) { return 1; }
    }
}
