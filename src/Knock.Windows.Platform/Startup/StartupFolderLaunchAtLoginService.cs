/*
 * Turns the launch-at-login setting into the presence of one shortcut, handing file work to an
 * IStartupShortcutStore that defaults to ShellLinkStartupShortcutStore. The constructor validates
 * the shortcut name and fixes the shortcut contents once. After that, GetStatusAsync only asks
 * whether the file exists, and SetEnabledAsync saves or deletes it.
 */
namespace Knock.Windows.Platform.Startup;

/// <summary>
/// Target, command line, start folder and description text that the store writes into the link.
/// </summary>
public sealed record StartupShortcut(
    string ExecutablePath,
    string Arguments,
    string WorkingDirectory,
    string Description);

/// <summary>
/// Replaces StartupTask for the native side-load path by managing a shortcut
/// in the per-user Startup folder. Changing the setting never launches the app.
/// </summary>
public sealed class StartupFolderLaunchAtLoginService : ILaunchAtLoginService
{
    private readonly string _shortcutName;
    private readonly StartupShortcut _shortcut;
    private readonly IStartupShortcutStore _store;

    public StartupFolderLaunchAtLoginService(
        string executablePath,
        string arguments = "--background",
        string shortcutName = "Knock Native Dev.lnk",
        IStartupShortcutStore? store = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        if (!Path.IsPathFullyQualified(executablePath))
        {
            throw new ArgumentException(
                "The startup executable path must be absolute.",
                nameof(executablePath));
        }

        ValidateShortcutName(shortcutName);
        // GetFullPath collapses segments such as .., so C:\Apps\bin\..\Knock.exe is stored as
        // C:\Apps\Knock.exe and C:\Apps becomes the working directory; a path with no parent gives
        // an empty working directory.
        var normalizedExecutablePath = Path.GetFullPath(executablePath);
        _shortcutName = shortcutName;
        _shortcut = new StartupShortcut(
            normalizedExecutablePath,
            arguments,
            Path.GetDirectoryName(normalizedExecutablePath) ?? string.Empty,
            "Start Knock quietly when you sign in to Windows");
        _store = store ?? new ShellLinkStartupShortcutStore();
    }

    public ValueTask<LaunchAtLoginStatus> GetStatusAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only existence is checked, so a shortcut pointing elsewhere still reports Enabled, and
        // the user or policy disabled states are never returned.
        return ValueTask.FromResult(_store.Exists(_shortcutName)
            ? LaunchAtLoginStatus.Enabled
            : LaunchAtLoginStatus.Disabled);
    }

    public ValueTask<LaunchAtLoginStatus> SetEnabledAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!enabled)
        {
            // With the default store, disabling when no shortcut exists succeeds, because
            // File.Delete ignores missing files.
            _store.Delete(_shortcutName);
            return ValueTask.FromResult(LaunchAtLoginStatus.Disabled);
        }

        // Checked here because the store only requires an absolute path and would otherwise
        // publish a link to a missing program.
        if (!File.Exists(_shortcut.ExecutablePath))
        {
            throw new FileNotFoundException(
                "The startup executable does not exist.",
                _shortcut.ExecutablePath);
        }

        _store.Save(_shortcutName, _shortcut);
        return ValueTask.FromResult(LaunchAtLoginStatus.Enabled);
    }

    /// <summary>
    /// Rejects names that contain either separator or an invalid character, so a bad name fails at
    /// construction before any store call.
    /// </summary>
    private static void ValidateShortcutName(string shortcutName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shortcutName);
        if (!shortcutName.EndsWith(
                ".lnk",
                StringComparison.OrdinalIgnoreCase) ||
            shortcutName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            shortcutName.Contains(Path.DirectorySeparatorChar) ||
            shortcutName.Contains(Path.AltDirectorySeparatorChar))
        {
            throw new ArgumentException(
                "The shortcut name must be a plain .lnk file name.",
                nameof(shortcutName));
        }
    }
}
