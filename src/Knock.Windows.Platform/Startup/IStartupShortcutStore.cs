/*
 * Declares checking, saving and deleting a startup shortcut by name.
 */
namespace Knock.Windows.Platform.Startup;

public interface IStartupShortcutStore
{
    bool Exists(string shortcutName);

    void Save(string shortcutName, StartupShortcut shortcut);

    void Delete(string shortcutName);
}
