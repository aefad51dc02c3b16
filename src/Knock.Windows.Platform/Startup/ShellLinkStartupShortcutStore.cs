/*
 * Writes, checks and removes .lnk files in one directory, by default the current user's Startup
 * folder. Save builds the link through the shell's COM link object, persists it to a uniquely
 * named temporary file beside the target, then moves it over the target, so readers see either the
 * old file or the new one. Every public method resolves its file through PathFor, which rejects
 * names that carry directory parts.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Knock.Windows.Platform.Startup;

/// <summary>
/// Atomically publishes a .lnk through IShellLinkW.
/// </summary>
public sealed class ShellLinkStartupShortcutStore : IStartupShortcutStore
{
    private readonly string _startupDirectory;

    public ShellLinkStartupShortcutStore(string? startupDirectory = null)
    {
        // SpecialFolderOption.Create creates the Startup folder if it is missing; an empty result
        // means the platform has no such folder, and the constructor throws.
        var directory = startupDirectory ?? Environment.GetFolderPath(
            Environment.SpecialFolder.Startup,
            Environment.SpecialFolderOption.Create);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException(
                "Windows did not provide a per-user Startup directory.");
        }

        _startupDirectory = Path.GetFullPath(directory);
    }

    public bool Exists(string shortcutName)
        => File.Exists(PathFor(shortcutName));

    public void Save(string shortcutName, StartupShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        if (!Path.IsPathFullyQualified(shortcut.ExecutablePath))
        {
            throw new ArgumentException(
                "A startup shortcut requires an absolute executable path.",
                nameof(shortcut));
        }

        Directory.CreateDirectory(_startupDirectory);
        var targetPath = PathFor(shortcutName);
        // Example: target Knock.lnk gives .Knock.lnk.<32 hex digits>.tmp, so concurrent saves
        // never share a temporary file.
        var temporaryPath = Path.Combine(
            _startupDirectory,
            $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");

        IShellLinkW? item = null;
        try
        {
            item = (IShellLinkW)new ShellLink();
            item.SetPath(shortcut.ExecutablePath);
            item.SetArguments(shortcut.Arguments);
            item.SetWorkingDirectory(shortcut.WorkingDirectory);
            item.SetDescription(shortcut.Description);
            ((IPersistFile)item).Save(temporaryPath, fRemember: false);

            // Both paths are inside Startup, preserving Move's same-volume
            // atomic rename. Never delete the old value before writing new bits.
            File.Move(temporaryPath, targetPath, overwrite: true);
        }
        finally
        {
            // FinalReleaseComObject drops the wrapper's references now instead of keeping the COM
            // object alive until finalization.
            if (item is not null && Marshal.IsComObject(item))
            {
                Marshal.FinalReleaseComObject(item);
            }

            // After a successful move the temporary file is gone and File.Delete does nothing;
            // after a failure it removes the partial file. Cleanup errors are swallowed so they
            // cannot replace the exception from the save.
            try
            {
                File.Delete(temporaryPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public void Delete(string shortcutName) => File.Delete(PathFor(shortcutName));

    private string PathFor(string shortcutName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shortcutName);
        // Example: ..\Other\x.lnk fails because GetFileName returns x.lnk, which differs from the
        // input; readme.txt fails the extension test.
        if (Path.GetFileName(shortcutName) != shortcutName ||
            !shortcutName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
            shortcutName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException(
                "The shortcut name must be a plain .lnk file name.",
                nameof(shortcutName));
        }

        return Path.Combine(_startupDirectory, shortcutName);
    }

    /// <summary>
    /// ComImport makes new ShellLink() a COM activation of the class identified by this Guid rather
    /// than a managed allocation.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// Calls bind by vtable slot, not by name, so these declarations must keep the native interface
    /// order.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath(nint file, int maximumPath, nint findData, uint flags);
        void GetIdList(out nint itemIdList);
        void SetIdList(nint itemIdList);
        void GetDescription(nint name, int maximumName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(nint directory, int maximumPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments(nint arguments, int maximumPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCommand(out int showCommand);
        void SetShowCommand(int showCommand);
        void GetIconLocation(nint iconPath, int iconPathLength, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
