using System.ComponentModel;
using System.Globalization;
namespace Puerto;
/// <summary>
/// Turns the native eject status into the words on the button and in the status
/// line.
/// </summary>
static class EjectionFeedback
{
    // The text is decided here from the entries that the scan returned. An entry with write
    // access is picked regardless of its place in the list.
    internal static string Describe(EjectBlockedException refusal, VolumeBlocker[] entries)
    {
        // Only the first entry with write access is named, even when several can write.
        var writer = entries.FirstOrDefault(item => item.MayWrite);
        // Codes not listed here fall back to advice based on the scan's entries.
        string status = refusal.Veto switch
        {
            12 => "Windows rechazó la expulsión por permisos insuficientes. Prueba desde una sesión autorizada o usa la extracción segura de Windows.",
            1 or 7 or 11 => "Un controlador impide la expulsión. Espera a que termine su operación y pulsa Reintentar.",
            4 => "Un servicio impide la expulsión. Cierra la aplicación que lo usa o espera a que termine su tarea y pulsa Reintentar.",
            2 => "Windows todavía está cerrando el dispositivo. Espera unos segundos y pulsa Reintentar.",
            6 => "Windows indica que el dispositivo está en uso. Detén las operaciones sobre sus volúmenes y pulsa Reintentar.",
            8 or 9 or 10 => "Windows indica que el dispositivo no admite la retirada en su estado actual.",
            _ => writer != null
                ? Writing(writer)
                : entries.Length > 0
                    ? "Se encontraron procesos con archivos abiertos. Selecciona uno y pulsa Cerrar aplicación. Guarda sus cambios si te lo pide y luego pulsa Reintentar."
                    : "Windows bloqueó la expulsión y no se identificó el proceso responsable. Cierra las carpetas y aplicaciones que usan la unidad, espera a que terminen las copias y pulsa Reintentar."
        };
        // The texts for these codes do not name the writer, so its advice is appended. The default
        // arm already includes it.
        if (writer != null && refusal.Veto is 2 or 6)
        {
            status += "\n\n" + Writing(writer);
        }
        // Added only when a scan was possible and found no entry, and only for codes whose advice
        // is to wait or stop using the drive.
        if (entries.Length == 0 && refusal.CanScan && refusal.Veto is 1 or 2 or 4 or 6 or 7 or 11)
        {
            status += "\n\nNo se identificó el proceso responsable.";
        }
        // The component that Windows names is shown, unless it is a raw device path, too long,
        // or unprintable.
        string component = refusal.VetoName.Trim();
        if (component.StartsWith(@"STORAGE\Volume", StringComparison.OrdinalIgnoreCase) ||
            component.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase) ||
            component.Length > 160 ||
            component.Any(ch => char.IsControl(ch) || char.IsSurrogate(ch) ||
                char.GetUnicodeCategory(ch) is UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned ||
                ch is '\u25a0' or '\u25a1' or '\ufffd'))
        {
            component = "";
        }
        // An empty or rejected name leaves the status unchanged.
        return component.Length == 0 ? status : $"{status}\n\nOrigen indicado por Windows: {component}";
    }
    internal static string Writing(VolumeBlocker writer)
    {
        return $"{writer.Display} tiene acceso de escritura a {writer.Path}. Si hay una copia o una escritura en curso, espera a que termine. Cierra la aplicación si sigue usando el archivo y pulsa Reintentar.";
    }
    // Access denials and a cancelled elevation prompt get their own advice; other failures show
    // their message.
    internal static string ActionFailure(Exception error) => error switch
    {
        Win32Exception { NativeErrorCode: 5 or 1314 } or UnauthorizedAccessException
            => "Windows denegó el acceso. Cierra la aplicación manualmente o realiza la operación desde una sesión autorizada y pulsa Reintentar.",
        Win32Exception { NativeErrorCode: 1223 }
            => "Se canceló el permiso de administrador. Vuelve a intentar la acción y acepta el aviso de Windows, o cierra la aplicación manualmente.",
        _ => error.Message
    };
}
