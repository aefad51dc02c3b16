using Knock.Windows.App.Runtime;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Runtime;
using Knock.Windows.Infrastructure.Transport;
using Knock.Windows.Platform.Activation;
using Knock.Windows.Platform.Security;
using Knock.Windows.Platform.Startup;

namespace Knock.Windows.App.Composition;

/// <summary>Composes the production runtime from the per-user paths and the settings of this machine.</summary>
public static class WindowsAppComposition
{
    public const string ApiUrlVariable = "KNOCK_API_URL";
    public static readonly Uri DefaultApiUrl = new("https://api.knock.app/");
    private const string StartupTaskId = "KnockStartup";

    public static IWindowsAppRuntime CreateProductionRuntime()
    {
        var paths = WindowsAppPaths.ForCurrentUser();
        Directory.CreateDirectory(paths.RootDirectory);
        var configuredApiUrl = Environment.GetEnvironmentVariable(ApiUrlVariable);
        // Any non-blank value must be an absolute URI, or composition throws.
        var apiUrl = string.IsNullOrWhiteSpace(configuredApiUrl) ? DefaultApiUrl : new Uri(configuredApiUrl, UriKind.Absolute);
        var version = typeof(WindowsAppComposition).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // Credentials are stored unprotected only when not running on Windows.
        var options = new NativeGatewayRuntimeOptions(apiUrl, Environment.MachineName, version, InsecureStorage: !OperatingSystem.IsWindows());
        // There is no client-wide timeout, so long-running requests are not cut off at the
        // HttpClient default of 100 seconds.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var codex = new NativeCodexIntegration(new CodexExecutableLocator(), paths, http, version, Path.Combine(AppContext.BaseDirectory, "Marketplace"));
        var outbox = new PersistentAcceptedTaskOutbox(Path.Combine(paths.RootDirectory, "accepted-task-outbox.json"));
        // Activation links are allowed only for an HTTPS API host. An http URL leaves the host
        // list empty. IdnHost gives the punycode form of the host.
        var policy = new ActivationUriPolicy(
            apiUrl.Scheme == Uri.UriSchemeHttps ? [apiUrl.IdnHost] : [],
            allowDevelopmentCustomScheme: true);
        // The one Codex integration instance fills two constructor roles.
        var gateway = new NativeGatewayRuntime(
            options,
            new KnockApiClientFactory(http),
            new SettingsStoreRuntimeAdapter(Path.Combine(paths.RootDirectory, "settings.json")),
            new CredentialStoreRuntimeAdapter(new ProtectedCredentialStore(Path.Combine(paths.RootDirectory, "credential.json"), options.InsecureStorage)),
            codex,
            codex,
            new LaunchAtLoginRuntimeAdapter(CreateLaunchAtLoginService(paths)),
            new JoinActivationRuntimeAdapter(policy),
            new ProfileImageRuntimeAdapter(),
            outbox,
            new NoRealtimeWakeup(),
            new PollingEventPumpOptions(),
            TimeProvider.System);
        return new GatewayWindowsAppRuntime(
            gateway,
            version,
            async cancellationToken =>
            {
                // File.Delete does nothing when the thread map is absent. Outbox entries are then
                // deleted one at a time.
                File.Delete(Path.Combine(paths.RootDirectory, "codex-room-threads.json"));
                await foreach (var item in outbox.ListAsync(cancellationToken).ConfigureAwait(false))
                {
                    await outbox.DeleteAsync(item.InvitationEventId, cancellationToken).ConfigureAwait(false);
                }
            },
            CopyToClipboard);
    }

    private static ILaunchAtLoginService CreateLaunchAtLoginService(WindowsAppPaths paths)
    {
        if (IsPackaged())
        {
            return new PackagedStartupTaskLaunchAtLoginService(StartupTaskId);
        }

        // Without a per-user Startup folder (off Windows) the shortcut store keeps to the App's own folder.
        var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        return new StartupFolderLaunchAtLoginService(
            Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Knock.Windows.App.exe"),
            store: new ShellLinkStartupShortcutStore(string.IsNullOrEmpty(startup) ? Path.Combine(paths.RootDirectory, "Startup") : startup));
    }

    private static bool IsPackaged()
    {
        // WinRT is only there on Windows; elsewhere even a failed activation leaves a finalizer that ends the process.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // Package.Current throws for an unpackaged process, and the catch reports that as not
            // packaged.
            return global::Windows.ApplicationModel.Package.Current.Id is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static void CopyToClipboard(string text)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The Windows clipboard is not available on this platform.");
        }

        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage
        {
            RequestedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
        };
        package.SetText(text);
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // Flush keeps the text on the clipboard after the app exits.
        global::Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
    }
}
