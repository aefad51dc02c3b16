/*
 * Lists the tray menu commands: open, settings, copy username, preview and exit.
 */
namespace Knock.Windows.Platform.Shell;

public enum TrayMenuCommand
{
    Open,
    Settings,
    CopyUsername,
    Preview,
    Exit
}
