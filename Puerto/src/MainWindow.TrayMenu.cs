using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Puerto;

public partial class MainWindow : Window
{
    // UpdateTray rebuilds all three for every new menu; the menu's Disposed handler frees the
    // glyph bitmaps cached in symbols.
    private Forms.ContextMenuStrip? menu;
    private TrayRenderer? menuRenderer;
    private Dictionary<string, Drawing.Bitmap> symbols = new(StringComparer.Ordinal);

    /// <summary>
    /// The three-argument form adds the entry at the top level of the menu; the four-argument form
    /// only builds it, for the caller to place in a submenu or add itself.
    /// </summary>
    private Forms.ToolStripMenuItem MenuItem(string label, string glyph, EventHandler? handler)
    {
        var item = MenuItem(label, glyph, handler, null);
        menu!.Items.Add(item);
        return item;
    }

    /// <summary>
    /// A device's own PNG is shown when given; otherwise the glyph, drawn once per menu.
    /// </summary>
    private Forms.ToolStripMenuItem MenuItem(string label, string glyph, EventHandler? handler, byte[]? image)
    {
        Drawing.Bitmap? picture;
        if (image is not null)
        {
            // GDI+ needs the stream for the bitmap's lifetime, so an independent copy is kept and
            // freed with the menu.
            using var stream = new MemoryStream(image);
            using var decoded = new Drawing.Bitmap(stream);
            var copy = picture = new Drawing.Bitmap(decoded);
            menu!.Disposed += (_, _) => copy.Dispose();
        }
        else if (!symbols.TryGetValue(glyph, out picture))
            symbols[glyph] = picture = menuRenderer!.CreateIcon(glyph);
        return new Forms.ToolStripMenuItem(label, picture, handler);
    }

    /// <summary>
    /// A bold heading; the renderer draws labels muted.
    /// </summary>
    private void MenuTitle(string text)
    {
        var font = new Drawing.Font(menu!.Font, Drawing.FontStyle.Bold);
        menu.Disposed += (_, _) => font.Dispose();
        menu.Items.Add(new Forms.ToolStripLabel(text) { Font = font });
    }

    /// <summary>
    /// Submenus draw with the same themed renderer as the menu.
    /// </summary>
    private void TrayMenu(Forms.ToolStripMenuItem item) => item.DropDown.Renderer = menuRenderer;

    /// <summary>
    /// Starts the downloaded, verified installer and ends the app, which the installer replaces.
    /// A refused elevation (1223) or another start failure keeps the installer for "Instalar".
    /// </summary>
    private async Task InstallUpdate(UpdateRelease release, string installer, UpdateOperationWindow? animation = null)
    {
        var window = animation ?? new UpdateOperationWindow(this, release.Version);
        try
        {
            window.Installing();
            window.Show();
            // The elevation prompt blocks the start, so it waits off the UI thread.
            await Task.Run(() => Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true }));
        }
        catch (Win32Exception error)
        {
            ShowUpdateFailure(window, error.NativeErrorCode == 1223
                ? "Se canceló la instalación. Puedes volver a intentarlo."
                : "No se pudo iniciar el instalador. Puedes volver a intentarlo.");
            return;
        }
        finally
        {
            if (animation is null) window.Dispose();
        }
        Exit();
    }
}
