/*
 * Builds menu click handlers, each of which hands its action to Run. It also holds the rule for
 * whether a mapping belongs to a profile and runs the speed test, which shows its progress in the
 * status line.
 */
using System.Windows;

namespace Puerto;

public partial class MainWindow : Window
{
    // Cada acción del menú se lanza a través de Run.
    private EventHandler OpenVolumeHandler(Volume volume) =>
        async (_, _) => await Run(() => OpenAsync(volume.Root));

    private EventHandler ReactivateHandler(EjectedUsb recovery) =>
        async (_, _) => await Run(() => Reactivate(recovery));

    private EventHandler ConnectHandler(Profile profile) =>
        async (_, _) => await Run(() => Connect(profile, null));

    private EventHandler OpenMappingHandler(Mapping mapping) =>
        async (_, _) => await Run(() => OpenAsync(MappingPath(mapping)));

    private EventHandler DisconnectHandler(Mapping mapping) =>
        async (_, _) => await Run(() => Disconnect(mapping, false));

    // Una unidad del perfil: mismo recurso y, si el perfil fija letra, esa letra.
    private static bool BelongsTo(Mapping mapping, Profile profile) =>
        mapping.Unc.Equals(profile.Unc, StringComparison.OrdinalIgnoreCase)
        && (profile.Letter.Length == 0 || mapping.Letter == profile.Letter);

    private async Task Benchmark(Volume volume, CancellationTokenSource cancellation)
    {
        // The Progress is created on the UI thread, so reports from the background test update
        // Status there.
        Progress<int> progress = new(value => model.Status = $"Prueba en {volume.Root} · {value}%");
        string result = await Task.Run(() => Storage.Benchmark(volume, progress, cancellation.Token));
        model.Status = "Prueba de velocidad terminada.";
        ThemedMessage.Show(this, result, "Lectura y escritura", MessageBoxButton.OK, MessageBoxImage.Information,
            MessageBoxResult.OK, "_Sí", "_No");
    }
}
