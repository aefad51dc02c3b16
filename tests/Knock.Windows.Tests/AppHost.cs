using Knock.Stubs.CodexDesktop;

namespace Knock.Windows.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppHostCollection
{
    public const string Name = "Knock on this machine";
}

/// <summary>
/// Points a run of the App at this machine: the Knock cloud stand-in, the Codex command-line stand-in, the Codex
/// Desktop stand-in and the link opener, with a fresh data folder, Codex home and user profile.
/// </summary>
internal sealed class AppHost : IAsyncDisposable
{
    /// <summary>
    /// Walks up from the test build output until it finds the folder holding Knock.Windows.sln; if
    /// none is found, FindRoot throws during type initialization.
    /// </summary>
    internal static readonly string Root = FindRoot();
    /// <summary>
    /// Keeps each variable's value from before its first Set; a null entry means it was unset then.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = [];

    private AppHost(KnockCloudHost cloud, string directory)
    {
        Cloud = cloud;
        Directory = directory;
    }

    public KnockCloudHost Cloud { get; }
    public string Directory { get; }
    public string CodexHome => Path.Combine(Directory, "codex");
    public string DataFolder => Path.Combine(Directory, "local", "Knock");
    public CodexDesktopServer? Desktop { get; private set; }

    public static async Task<AppHost> StartAsync()
    {
        // The "N" format gives 32 hex digits with no dashes, so every run gets a folder name no
        // other run uses.
        var directory = Path.Combine(Path.GetTempPath(), "knock-test-" + Guid.NewGuid().ToString("N"));
        var host = new AppHost(await KnockCloudHost.StartAsync(), directory);
        host.Set("KNOCK_API_URL", host.Cloud.BaseUri.AbsoluteUri);
        host.Set("KNOCK_CODEX_EXECUTABLE", Path.Combine(Root, "stubs", "CodexCli", "codex"));
        host.Set("CODEX_HOME", host.CodexHome);
        host.Set("LOCALAPPDATA", Path.Combine(directory, "local"));
        host.Set("HOME", Path.Combine(directory, "home"));
        // The shell stubs folder goes first, so its commands are found before any of the same name
        // further along PATH.
        host.Set("PATH", Path.Combine(Root, "stubs", "shell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        host.Set("CODEX_ACCOUNT_EMAIL", "ada@example.com");
        System.IO.Directory.CreateDirectory(host.CodexHome);
        host.StartDesktop();
        return host;
    }

    public void StartDesktop() => Desktop = CodexDesktopServer.Start();

    public async Task StopDesktopAsync()
    {
        await Desktop!.DisposeAsync();
        Desktop = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Desktop is null after StopDesktopAsync until StartDesktop runs again.
        if (Desktop is not null) await Desktop.DisposeAsync();
        await Cloud.DisposeAsync();
        // Setting a saved null removes the variable again.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        // An IOException, such as a file still in use, is swallowed so teardown does not fail; the
        // folder may then remain.
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }

    private void Set(string name, string value)
    {
        // TryAdd keeps only the first saved value, so calling Set twice for one name still
        // restores the value from before AppHost.
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private static string FindRoot()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Knock.Windows.sln"))) return directory.FullName;
        }

        throw new InvalidOperationException("The Knock checkout was not found above " + AppContext.BaseDirectory);
    }
}
