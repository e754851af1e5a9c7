using System.Windows;

namespace Puerto;

/// <summary>A row of the preferred-letter list: the volume id and the letter kept for it.</summary>
internal sealed record PreferredLetterItem(string Id, string Letter);

/// <summary>Lets a Windows Forms dialog take the WPF window as its owner.</summary>
internal sealed record DialogOwner(nint Handle) : System.Windows.Forms.IWin32Window;

public partial class MainWindow : Window
{
    /// <summary>
    /// The window's message hook: a device arrival or removal restarts the short delay before a
    /// refresh, and the hotkeys ApplyHotKeys registers (1 panel, 2 eject, 4 quick panel) run their
    /// action.
    /// </summary>
    private nint Messages(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == 0x219)
        {
            hardwareDelay.Stop();
            hardwareDelay.Start();
        }
        else if (message == 0x312)
        {
            handled = true;
            switch ((int)wParam)
            {
                case 1: ShowPanel(); break;
                case 2: AllClick(this, new RoutedEventArgs()); break;
                case 4: ToggleQuickPanel(); break;
                default: handled = false; break;
            }
        }
        return 0;
    }

    /// <summary>The tray's "Salir": the Closing handler lets the window close for real.</summary>
    private void Exit()
    {
        exiting = true;
        Close();
    }
}
