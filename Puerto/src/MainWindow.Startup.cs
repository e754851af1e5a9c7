/*
 * Wires up the main window's startup and shutdown for a tray-resident app that reacts to disk and
 * USB device notifications, registers global hot keys, and checks for, downloads and installs
 * updates. The constructor loads preferences, seeds the device, profile and mapping views, hooks
 * window messages once the handle exists, and releases notifications, hot keys and tray resources
 * on Closed. StartAsync runs after construction to show the UI (unless a logon launch is silent),
 * refresh, and on logon reconnect restorable profiles. Device work goes through Run, which
 * serializes actions on one semaphore, while update work shares the updateBusy flag and the
 * updateLifetime token.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using WindowsFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace Puerto;

public partial class MainWindow : Window
{
    private readonly Dashboard model = new();
    private readonly System.Windows.Forms.NotifyIcon tray = new() { Text = "USB Extracción segura" };
    private readonly NativeTrayVisibility nativeTray = new();
    /// <summary>
    /// One-shot delay: its Tick stops the timer before refreshing, so each start yields a single
    /// Refresh 700 ms later.
    /// </summary>
    private readonly DispatcherTimer hardwareDelay = new() { Interval = TimeSpan.FromMilliseconds(700) };
    /// <summary>
    /// Capacity one, so Run executes one action at a time and later callers wait asynchronously.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    /// <summary>
    /// Letters are compared ignoring case, so "E" and "e" count as the same entry.
    /// </summary>
    private readonly HashSet<string> attemptedLetters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> expandedGroups = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WeakReference<Expander>> groupControls = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, string> connectionNotices = new();
    private readonly Queue<DeviceNotice> deviceNotices = new();
    private readonly HashSet<string> confirmedUsbEjections = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EjectedUsb> ejectedDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it before any recovery
    /// data exists.
    /// </summary>
    private EjectedUsb[] recoverableDevices = Array.Empty<EjectedUsb>();
    private readonly DispatcherTimer recoveryPresenceTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// The first tick comes after 5 s (or 3 s via ScheduleUpdateCheck); the Tick handler then
    /// raises the interval to 15 minutes.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Cancelled on Closed; update checks and downloads read its token and skip all UI work once it
    /// is cancelled.
    /// </summary>
    private readonly CancellationTokenSource updateLifetime = new();
    /// <summary>
    /// Stays true until the first tick that actually runs a check, so that check offers a newer
    /// version in a dialog instead of a balloon.
    /// </summary>
    private bool startupUpdateCheck = true;
    private bool initialInventory = true;
    /// <summary>
    /// Exact, case-sensitive match against each argument of the command line.
    /// </summary>
    private readonly bool logon = Environment.GetCommandLineArgs().Contains("--logon");

    /// <summary>
    /// Order matters: preferences are loaded before ReadSettings and the three change handlers run,
    /// so they see the saved settings; if loading throws, the Dashboard's default preferences stay
    /// and the error text becomes the status.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        var work = SystemParameters.WorkArea;
        // Clamps the designed size to the work area, e.g. a height of 900 on an 860-pixel work
        // area becomes 860.
        Width = Math.Min(Width, work.Width);
        Height = Math.Min(Height, work.Height);
        AboutVersion.Text = $"Versión {UpdateFeed.DisplayVersion(InstalledVersion)}";
        AboutCopyright.Text = $"© {DateTime.Now.Year} PelvaZa";
        InitializeUpdates();
        InitAppearance();
        trayBadges = new TrayBadges();
        // The tray starts with the Empty badge and a count of 0 until a refresh reports real
        // device state.
        tray.Icon = trayBadges.Get(TrayState.Empty, 0);
        DataContext = model;
        // Grouping is added to the default view, so every control bound directly to model.Devices
        // shows devices grouped by TrayGroup.
        CollectionViewSource.GetDefaultView(model.Devices).GroupDescriptions.Add(
            new PropertyGroupDescription(nameof(Device.TrayGroup)));
        try { model.Preferences = LocalStore.Load(LocalStore.Location); }
        catch (Exception error) { model.Status = error.Message; }
        ReadSettings();
        // Handlers are called directly with null sender and args to populate initial state; they
        // must not dereference either.
        DeviceChanged(null!, null!);
        ProfileChanged(null!, null!);
        MappingChanged(null!, null!);
        tray.MouseClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left) ToggleQuickPanel();
        };
        hardwareDelay.Tick += async (_, _) => { hardwareDelay.Stop(); await Run(Refresh); };
        recoveryPresenceTimer.Tick += RecoveryPresenceTick;
        // SourceInitialized is the first point where the window handle exists, which the message
        // hook, device notifications and hot keys all need.
        SourceInitialized += (_, _) =>
        {
            ApplyTitleColors();
            source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source is null) return;
            source.AddHook(Messages);
            var filter = new DeviceBroadcastInterface
            {
                Size = Marshal.SizeOf<DeviceBroadcastInterface>(),
                Type = 5,
                ClassId = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b")
            };
            // The same filter struct is reused for both registrations with only ClassId changed;
            // each returned handle is unregistered in Closed when non-zero.
            diskNotification = RegisterDeviceNotification(source.Handle, ref filter, 0);
            filter.ClassId = new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed");
            usbNotification = RegisterDeviceNotification(source.Handle, ref filter, 0);
            // The message listing occupied shortcuts is discarded here.
            ApplyHotKeys();
        };
        StateChanged += (_, _) =>
        {
            // Hiding on minimize requires a visible tray icon, so the window never disappears with
            // no way to bring it back.
            if (WindowState == WindowState.Minimized && model.Preferences.MinimizeToTray && tray.Visible) Hide();
        };
        Closing += (_, args) =>
        {
            // While the tray icon is visible, closing only hides the window; callers must set
            // exiting before Close to really quit, as StartAsync does.
            if (exiting || !tray.Visible) return;
            args.Cancel = true;
            Hide();
        };
        Closed += (_, _) =>
        {
            recoveryPresenceTimer.Stop();
            speedTest?.Cancel();
            if (diskNotification != IntPtr.Zero) UnregisterDeviceNotification(diskNotification);
            if (usbNotification != IntPtr.Zero) UnregisterDeviceNotification(usbNotification);
            // Ids 1 to 4 are the same ids ApplyHotKeys registers.
            if (source is not null) for (var id = 1; id <= 4; id++) UnregisterHotKey(source.Handle, id);
            quickPanel?.Close();
            deviceNotices.Clear();
            deviceNotice?.Close();
            tray.Dispose();
            nativeTray.Dispose();
            trayBadges.Dispose();
        };
        Application.Current.SessionEnding += (_, _) =>
        {
            // At session end, lists the inventory device names in a 4-second warning balloon when
            // the reminder preference is on.
            if (model.Preferences.Reminder && model.Inventory.Length > 0 && tray.Visible)
                ShowTrayNotice(4000, "Dispositivos conectados",
                    string.Join(", ", model.Inventory.Select(device => device.Name)), WindowsFormsToolTipIcon.Warning);
        };
    }

    /// <summary>
    /// Acts only when the selected device has a non-empty RecoveryStatus and a stored ejection
    /// record; the button is disabled for the run and re-enabled in finally, and Run turns any
    /// failure into status text.
    /// </summary>
    private async void ReactivateClick(object sender, RoutedEventArgs args)
    {
        if (SelectedDevice is not { RecoveryStatus.Length: > 0 } device ||
            !ejectedDevices.TryGetValue(device.Id, out var record)) return;
        ReactivateButton.IsEnabled = false;
        try
        {
            await Run(() => Reactivate(record));
        }
        finally
        {
            ReactivateButton.IsEnabled = true;
        }
    }

    private void InitializeUpdates()
    {
        // If a tick is skipped because checks are disabled or busy, startupUpdateCheck stays true,
        // so the next tick that runs still counts as the startup check.
        updateTimer.Tick += async (_, _) =>
        {
            updateTimer.Interval = TimeSpan.FromMinutes(15);
            if (!model.Preferences.CheckUpdatesAutomatically || updateBusy) return;
            var startup = startupUpdateCheck;
            startupUpdateCheck = false;
            await CheckForUpdates(false, startup);
        };
        tray.BalloonTipClicked += (_, _) =>
        {
            // The update balloon is recognised by its title, so clicks on device reminder balloons
            // do not open About.
            if (availableUpdate is null || tray.BalloonTipTitle != UpdateNotice) return;
            ShowPanel();
            ShowAbout();
        };
        Closed += (_, _) =>
        {
            updateTimer.Stop();
            // Cancelling before discarding the installer and disposing the source lets in-flight
            // awaits see cancellation and leave the UI alone.
            updateLifetime.Cancel();
            UpdateFeed.Discard(downloadedInstaller);
            updateLifetime.Dispose();
        };
    }

    /// <summary>
    /// All notices share the single tray balloon; BalloonTipClicked relies on the title set here to
    /// recognise update notices.
    /// </summary>
    private void ShowTrayNotice(int milliseconds, string title, string text, WindowsFormsToolTipIcon icon)
    {
        tray.BalloonTipTitle = title;
        tray.BalloonTipText = text;
        tray.BalloonTipIcon = icon;
        tray.ShowBalloonTip(milliseconds);
    }

    /// <summary>
    /// Stops any pending tick, then does nothing before StartAsync sets ready or while automatic
    /// checks are off; otherwise the next check runs in 3 s.
    /// </summary>
    private void ScheduleUpdateCheck()
    {
        updateTimer.Stop();
        if (!ready || !model.Preferences.CheckUpdatesAutomatically) return;
        updateTimer.Interval = TimeSpan.FromSeconds(3);
        updateTimer.Start();
    }

    private async void SocialLinkClick(object sender, RoutedEventArgs args)
    {
        if (sender is Button { CommandParameter: string url })
            await Run(() => OpenAsync(url));
    }

    private async void CheckUpdateClick(object sender, RoutedEventArgs args) => await CheckForUpdates(true);

    /// <summary>
    /// updateBusy guards re-entry; only manual checks show the animation window and report results
    /// or failures in a dialog.
    /// </summary>
    private async Task CheckForUpdates(bool manual, bool startup = false)
    {
        if (updateBusy) return;
        SetUpdateBusy(true);
        UpdateOperationWindow? animation = manual
            ? new UpdateOperationWindow(this, InstalledVersion) : null;
        try
        {
            animation?.Checking();
            animation?.Show();
            var cancellation = updateLifetime.Token;
            UpdateRelease? offer = null;
            string? feedback = null;
            try
            {
                var release = await UpdateFeed.Check(cancellation);
                // The window closed during the request: return without touching the UI, and the
                // finally leaves the busy flag set.
                if (cancellation.IsCancellationRequested) return;
                // Only a strictly higher version counts; an equal or older release gives null,
                // which hides the download button.
                var newer = release.Version > InstalledVersion ? release : null;
                // When the offer changes, any installer downloaded for the previous offer is
                // discarded and the button resets to download.
                if (newer != availableUpdate)
                {
                    UpdateFeed.Discard(downloadedInstaller);
                    downloadedInstaller = null;
                    availableUpdate = newer;
                    DownloadUpdate.Content = "Descargar";
                    DownloadUpdate.Visibility = newer is null ? Visibility.Collapsed : Visibility.Visible;
                    UpdateTray();
                }
                if (manual)
                {
                    if (newer is null) feedback = "Tienes la versión más reciente.";
                    else offer = newer;
                }
                // Automatic checks announce each version once through notifiedVersion, and only
                // with a visible tray icon: as a dialog offer at startup, otherwise a 5-second
                // balloon.
                if (newer is not null && !manual && tray.Visible && notifiedVersion != newer.Version)
                {
                    notifiedVersion = newer.Version;
                    if (startup) offer = newer;
                    else
                        ShowTrayNotice(5000, UpdateNotice,
                            $"Nueva actualización {UpdateFeed.DisplayVersion(newer.Version)} disponible para descargar.",
                            WindowsFormsToolTipIcon.Info);
                }
            }
            catch (Exception) when (!cancellation.IsCancellationRequested)
            {
                // Automatic check failures stay silent; exceptions raised after cancellation are
                // swallowed by the next catch.
                if (manual) feedback = "No se pudo consultar el servidor de actualizaciones. Inténtalo de nuevo más tarde.";
            }
            catch (Exception) when (cancellation.IsCancellationRequested) { }
            finally
            {
                // Disposed before any dialog appears so the animation does not sit over it.
                animation?.Dispose();
                if (!cancellation.IsCancellationRequested) SetUpdateBusy(false);
            }
            if (feedback is not null && !cancellation.IsCancellationRequested)
                ThemedMessage.Show(this, feedback, UpdateNotice,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            // The dialog defaults to No; on Yes the download starts after the busy flag was
            // cleared, so its guard passes.
            if (offer is not null && !cancellation.IsCancellationRequested &&
                ThemedMessage.Show(this,
                    $"Ya está disponible la versión {UpdateFeed.DisplayVersion(offer.Version)}. ¿Quieres descargarla e instalarla ahora?",
                    UpdateNotice, MessageBoxButton.YesNo, MessageBoxImage.Information,
                    MessageBoxResult.No, "_Descargar", "_Más tarde") == MessageBoxResult.Yes)
                await DownloadAvailableUpdate();
        }
        finally
        {
            animation?.Dispose();
        }
    }

    private async void DownloadUpdateClick(object sender, RoutedEventArgs args) => await DownloadAvailableUpdate();

    /// <summary>
    /// If an installer was already downloaded for the current offer it is installed directly;
    /// otherwise the file is downloaded with progress sent to the animation window, then installed.
    /// </summary>
    private async Task DownloadAvailableUpdate()
    {
        if (updateBusy || availableUpdate is not { } release) return;
        var installer = downloadedInstaller;
        if (installer is not null)
        {
            await InstallUpdate(release, installer);
            return;
        }
        SetUpdateBusy(true);
        var animation = new UpdateOperationWindow(this, release.Version);
        try
        {
            animation.Show();
            var cancellation = updateLifetime.Token;
            try
            {
                var downloaded = await UpdateFeed.Download(release, new Progress<int?>(
                    new OperationProgress { cancellation = cancellation, animation = animation }.ReportPercent), cancellation);
                // Closed while downloading: the fresh file is discarded instead of kept.
                if (cancellation.IsCancellationRequested) { UpdateFeed.Discard(downloaded); return; }
                // Kept so a later click on the button, now labelled for install, reuses the file
                // without downloading again.
                downloadedInstaller = downloaded;
                DownloadUpdate.Content = "Instalar";
                await InstallUpdate(release, downloaded, animation);
            }
            catch (InvalidDataException error) when (!cancellation.IsCancellationRequested)
            {
                // Data errors show their own message; any other failure gets a generic retry
                // message.
                ShowUpdateFailure(animation, error.Message);
            }
            catch (Exception) when (!cancellation.IsCancellationRequested)
            {
                ShowUpdateFailure(animation, "No se pudo descargar la actualización. Puedes volver a intentarlo.");
            }
            catch (Exception) when (cancellation.IsCancellationRequested) { }
            finally
            {
                if (!cancellation.IsCancellationRequested) SetUpdateBusy(false);
            }
        }
        finally
        {
            animation.Dispose();
        }
    }

    private void ShowUpdateFailure(UpdateOperationWindow animation, string message)
    {
        // Disposed first so the failure message is not hidden behind the animation.
        animation.Dispose();
        ThemedMessage.Show(this, message, UpdateNotice, MessageBoxButton.OK, MessageBoxImage.Information,
            MessageBoxResult.OK, "_Sí", "_No");
    }

    private void SetUpdateBusy(bool busy)
    {
        updateBusy = busy;
        // One flag enables or disables all three update buttons together.
        CheckUpdate.IsEnabled = CheckUpdateSettings.IsEnabled = DownloadUpdate.IsEnabled = !busy;
    }

    private Mapping? SelectedMapping => Mappings.SelectedItem as Mapping;

    /// <summary>
    /// Runs once, guarded by ready. EnsureHandle raises SourceInitialized, so hooks and hot keys
    /// exist even if the window is never shown. Example: a --logon launch with Startup off is
    /// non-interactive, so it refreshes, reconnects restorable profiles and, with no failures,
    /// closes for good.
    /// </summary>
    internal async Task StartAsync()
    {
        if (ready) return;
        new WindowInteropHelper(this).EnsureHandle();
        ready = true;
        var interactive = !logon || model.Preferences.Startup;
        if (interactive)
        {
            if (!logon) ShowWelcomeIfNeeded();
            NativeTrayStatus.Text = nativeTray.Apply(model.Preferences.HideNativeTray);
            UpdateTray();
            if (quickPanel is null) ToggleQuickPanel();
            ScheduleUpdateCheck();
        }
        // The first refresh happens before reconnecting, and the second one below reflects the new
        // connections.
        await Run(Refresh);
        if (!logon || exiting) return;
        var failures = new List<string>();
        // Profiles connect one after another on the thread pool; a failure is recorded as "name ·
        // message" and the loop continues.
        foreach (var profile in model.Preferences.Profiles.Where(p => p.Restore))
        {
            try
            {
                await Task.Run(() => Network.Connect(profile, null, model.Preferences.Reserved));
            }
            catch (Exception error)
            {
                failures.Add($"{profile.Name} · {error.Message}");
            }
        }
        await Run(Refresh);
        // Failures open the quick panel even on a non-interactive launch so they are seen.
        if (failures.Count > 0)
        {
            model.Status = string.Join(Environment.NewLine, failures);
            if (quickPanel is null) ToggleQuickPanel();
            quickPanel?.SetOperation(model.Status, false);
        }
        else if (!interactive)
        {
            exiting = true;
            Close();
        }
    }

    /// <summary>
    /// The history key is "portable" unless installation.id beside the app holds non-empty text
    /// after trimming. A read error leaves an empty history, so the welcome shows. Revision 2 is
    /// recorded whether the dialog is accepted or cancelled, so it reappears only when the guide
    /// revision rises.
    /// </summary>
    private void ShowWelcomeIfNeeded()
    {
        var installation = "portable";
        var history = new Dictionary<string, int>();
        try
        {
            var marker = Path.Combine(AppContext.BaseDirectory, "installation.id");
            if (File.Exists(marker))
            {
                var id = File.ReadAllText(marker).Trim();
                if (id is { Length: > 0 }) installation = id;
            }
            history = LocalStore.LoadWelcomeHistory(LocalStore.WelcomeLocation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or System.Text.Json.JsonException)
        {
            model.Status = "No se pudo leer el historial de bienvenida.";
        }
        if (!ShouldShowWelcome(history, installation, 2)) return;
        var welcome = new FirstRunWindow(model.Preferences);
        try
        {
            if (welcome.ShowDialog() == true)
            {
                welcome.ApplyTo(model.Preferences);
                Save();
            }
            history[installation] = 2;
            LocalStore.SaveWelcomeHistory(history, LocalStore.WelcomeLocation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ThemedMessage.Show(this, "No se pudo guardar la configuración del asistente.", "USB Extracción segura",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, "_Sí", "_No");
        }
    }

    /// <summary>
    /// A missing installation counts as 0; e.g. a history of 1 with revision 2 gives true, a
    /// history of 2 gives false.
    /// </summary>
    internal static bool ShouldShowWelcome(IReadOnlyDictionary<string, int> history, string installation,
        int guideRevision) =>
        history.GetValueOrDefault(installation) < guideRevision;

    /// <summary>
    /// All four ids are unregistered first so changed keys rebind cleanly; index 2 is always empty
    /// and never registered. Only a single letter A to Z registers, with id index + 1. Example: if
    /// "P" is taken, the result is " Atajos ocupados: Ctrl+Alt+P.", with a leading space for
    /// appending.
    /// </summary>
    private string ApplyHotKeys()
    {
        if (source is null) return "";
        var preferences = model.Preferences;
        string[] keys = [preferences.PanelKey, preferences.EjectKey, "", preferences.QuickKey];
        var busy = new List<string>();
        for (var id = 1; id <= 4; id++) UnregisterHotKey(source.Handle, id);
        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            if (key is { Length: 1 } && key[0] is >= 'A' and <= 'Z' &&
                !RegisterHotKey(source.Handle, index + 1, 0x4003, key[0]))
                busy.Add("Ctrl+Alt+" + key);
        }
        return busy.Count != 0 ? $" Atajos ocupados: {string.Join(", ", busy)}." : "";
    }

    private void ShowPanel()
    {
        // Show alone leaves a minimized window minimized, hence the restore and Activate.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Callers never see exceptions: cancellation sets the cancelled-test status, any other error
    /// its message, and the semaphore is released in every case.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        await operations.WaitAsync();
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            model.Status = "Prueba cancelada.";
        }
        catch (Exception error)
        {
            model.Status = error.Message;
        }
        finally
        {
            operations.Release();
        }
    }
}
