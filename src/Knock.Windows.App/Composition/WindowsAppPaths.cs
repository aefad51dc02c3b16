namespace Knock.Windows.App.Composition;

/// <summary>The App's per-user data folder, under LocalApplicationData (LOCALAPPDATA where it is set).</summary>
internal sealed record WindowsAppPaths(string RootDirectory)
{
    public static WindowsAppPaths ForCurrentUser()
    {
        var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        // A blank LOCALAPPDATA falls back to the shell folder, which Create makes exist;
        // GetFullPath turns a relative value absolute.
        if (string.IsNullOrWhiteSpace(localAppData))
        {
            localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        }

        return new WindowsAppPaths(Path.Combine(Path.GetFullPath(localAppData), "Knock"));
    }
}
