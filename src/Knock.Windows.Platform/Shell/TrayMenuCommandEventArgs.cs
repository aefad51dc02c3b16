/*
 * Wraps one TrayMenuCommand value as immutable event data for handlers.
 */
namespace Knock.Windows.Platform.Shell;

public sealed class TrayMenuCommandEventArgs : EventArgs
{
    public TrayMenuCommandEventArgs(TrayMenuCommand command)
    {
        Command = command;
    }

    public TrayMenuCommand Command { get; }
}
