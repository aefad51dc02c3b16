using System.Diagnostics;

namespace Knock.Windows.App.Composition;

/// <summary>
/// Finds the Codex command-line executable: KNOCK_CODEX_EXECUTABLE first, then PATH and the usual install folders.
/// </summary>
internal sealed class CodexExecutableLocator
{
    public const string OverrideVariable = "KNOCK_CODEX_EXECUTABLE";

    public string Locate()
    {
        var configured = Environment.GetEnvironmentVariable(OverrideVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return File.Exists(configured)
                ? Path.GetFullPath(configured)
                : throw new CodexExecutableNotFoundException($"{OverrideVariable} points to {configured}, which does not exist.");
        }

        var names = OperatingSystem.IsWindows() ? new[] { "codex.exe", "codex.cmd", "codex.bat" } : ["codex"];
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Concat(InstallFolders());
        foreach (var folder in folders)
        {
            foreach (var name in names)
            {
                var candidate = Path.Combine(folder.Trim('"'), name);
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
        }

        throw new CodexExecutableNotFoundException("Codex was not found on this PC. Install Codex, then check again.");
    }

    private static IEnumerable<string> InstallFolders()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new[]
        {
            Path.Combine(appData, "npm"),
            Path.Combine(localAppData, "Programs", "Codex"),
            Path.Combine(localAppData, "Programs", "OpenAI", "Codex", "bin"),
            Path.Combine(profile, ".codex", "bin"),
        }.Where(folder => Path.IsPathFullyQualified(folder));
    }
}

internal sealed class CodexExecutableNotFoundException(string message) : Exception(message);

internal static class CodexProcessStartInfo
{
    /// <summary>Runs the executable with the arguments, through the command interpreter for a .cmd or .bat script.</summary>
    public static void ConfigureCommand(ProcessStartInfo info, string executable, IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        info.ArgumentList.Clear();
        var extension = Path.GetExtension(executable);
        if (extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) || extension.Equals(".bat", StringComparison.OrdinalIgnoreCase))
        {
            info.FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            // With /s the interpreter strips only the outer pair of quotes, so each quoted path inside keeps its own.
            info.Arguments = $"/d /s /c \"{string.Join(' ', arguments.Prepend(executable).Select(argument => $"\"{argument}\""))}\"";
            return;
        }

        info.FileName = executable;
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
    }
}
