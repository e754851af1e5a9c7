using System.Windows;
using System.Windows.Controls;

namespace Puerto;

/// <summary>
/// The welcome guide StartAsync shows once per guide revision: a short note and the few
/// preferences worth choosing on a first run, in the shell's own editor window.
/// </summary>
internal sealed class FirstRunWindow
{
    readonly Editor dialog;
    readonly CheckBox startup, hideNativeTray, updates, notices;

    internal FirstRunWindow(Preferences preferences)
    {
        // The main window is the first one created, so it lends the dialog its theme.
        dialog = new(Application.Current.MainWindow, "Bienvenida a USB Extracción segura", accept: "_Empezar");
        dialog.Note("La aplicación se queda en el área de notificación. Haz clic en su icono para ver y expulsar tus unidades, o usa el botón derecho para abrir su menú.");
        startup = dialog.Check("Iniciar con Windows", preferences.Startup);
        hideNativeTray = dialog.Check("Ocultar el icono de extracción de Windows", preferences.HideNativeTray);
        updates = dialog.Check("Buscar actualizaciones automáticamente", preferences.CheckUpdatesAutomatically);
        notices = dialog.Check("Avisar al conectar, quitar o expulsar un USB", preferences.ShowOperationNotifications);
    }

    internal bool? ShowDialog() => dialog.ShowDialog();

    internal void ApplyTo(Preferences preferences)
    {
        preferences.Startup = startup.IsChecked == true;
        preferences.HideNativeTray = hideNativeTray.IsChecked == true;
        preferences.CheckUpdatesAutomatically = updates.IsChecked == true;
        preferences.ShowOperationNotifications = notices.IsChecked == true;
    }
}
