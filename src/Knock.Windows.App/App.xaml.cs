/*
 * Enforces a single running instance of the WinUI app, composes or accepts a native runtime, and
 * routes launches, activations, runtime events and tray commands to either an invitation window or
 * a settings window. OnLaunched turns command-line switches into flags, hands off to an existing
 * instance if one owns the key, subscribes to runtime and instance events, initializes the
 * runtime, and only then picks a surface. Runtime and tray callbacks are enqueued on the
 * dispatcher queue captured in the constructor, so their bodies run on the thread that built the
 * App. ShutdownAsync unsubscribes, shuts the runtime down, then closes windows, disposes tray and
 * sound resources and exits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Knock.Windows.App.Composition;
using Knock.Windows.App.Presentation;
using Knock.Windows.App.Runtime;
using Knock.Windows.App.Views;
using Knock.Windows.Platform.Notifications;
using Knock.Windows.Platform.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppLifecycle;

namespace Knock.Windows.App;

/// <summary>
/// Starts the Windows desktop shell.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Key shared by every process of the app: the first process to register it owns the instance,
    /// and later launches forward their activation to it.
    /// </summary>
    private const string SingleInstanceKey = "app.knock.desktop.windows";
    /// <summary>
    /// Captured in the constructor so that event handlers can enqueue their work onto the thread
    /// that constructed the App, whichever thread raises the event.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    private AppInstance? _appInstance;
    private IWindowsAppRuntime? _runtime;
    private WindowsTrayIconService? _trayIcon;
    private WindowsInvitationSoundPlayer? _invitationSoundPlayer;
    private InvitationSoundPlaybackGate? _invitationSoundGate;
    private InvitationWindow? _invitationWindow;
    /// <summary>
    /// Id of the invitation shown in the invitation window. ShowInvitation compares it against an
    /// incoming id to decide whether to hide the window first. Null after dismissal, so any next
    /// invitation counts as different.
    /// </summary>
    private string? _presentedInvitationId;
    private SettingsWindow? _settingsWindow;
    private string? _designInvitationState;
    private string? _qaOutputPath;
    /// <summary>
    /// URI taken from the launch arguments. HandleActivationAsync reads it once and resets it to
    /// null.
    /// </summary>
    private Uri? _argumentActivationUri;
    private bool _showSettingsAtLaunch;
    private bool _forceOnboarding;
    private bool _previewInvitation;
    private bool _qaCapture;
    private bool _backgroundLaunch;
    /// <summary>
    /// Makes ShutdownAsync run only once when Quit, tray Exit or both request it.
    /// </summary>
    private bool _shuttingDown;

    public App()
    {
        InitializeComponent();
        RequestedTheme = ApplicationTheme.Light;
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
    }

    public static new App Current => (App)Application.Current;

    /// <summary>
    /// Throws until UseRuntime has supplied a runtime or OnLaunched has created one.
    /// </summary>
    public IWindowsAppRuntime Runtime => _runtime ??
        throw new InvalidOperationException("The native Windows runtime has not been composed yet.");

    /// <summary>
    /// Supplies the native runtime before launch.
    /// </summary>
    public void UseRuntime(IWindowsAppRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        // A second runtime is refused. OnLaunched only creates a runtime when none was supplied,
        // because it uses ??=.
        if (_runtime is not null)
        {
            throw new InvalidOperationException("The native Windows runtime is already composed.");
        }

        _runtime = runtime;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // When the activation carries no arguments, the process command line without its first
        // entry (the executable) is joined with spaces and parsed instead.
        var launchArguments = string.IsNullOrWhiteSpace(args.Arguments)
            ? string.Join(' ', Environment.GetCommandLineArgs().Skip(1))
            : args.Arguments;
        ParseLaunchArguments(launchArguments);
        // Read before registering for the key so the same activation can be forwarded if another
        // instance owns it.
        var activatedEventArgs = AppInstance.GetCurrent().GetActivatedEventArgs();

        _appInstance = AppInstance.FindOrRegisterForKey(SingleInstanceKey);
        // Another process holds the key: the activation is forwarded to it, where it arrives
        // through AppInstance_Activated, and this process exits without composing a runtime.
        if (!_appInstance.IsCurrent)
        {
            await _appInstance.RedirectActivationToAsync(activatedEventArgs);
            Exit();
            return;
        }

        _runtime ??= CreateRuntime();
        _appInstance.Activated += AppInstance_Activated;
        Runtime.InvitationReceived += Runtime_InvitationReceived;
        Runtime.GatewayStateChanged += Runtime_GatewayStateChanged;
        InitializeTrayIcon();
        InitializeInvitationSound();
        // The onboarding scenario applies only to the design-time runtime. For production, the
        // --onboarding flag only affects the settings window.
        if (_forceOnboarding && Runtime is DesignTimeWindowsAppRuntime designRuntime)
        {
            designRuntime.UseOnboardingScenario();
        }

        // If initialization fails, the tooltip and settings window show the error, and the launch
        // stops before handling any activation or invitation.
        try
        {
            await Runtime.InitializeAsync();
        }
        catch (Exception error)
        {
            _trayIcon?.UpdateTooltip("Knock — Needs attention");
            ShowSettings();
            _settingsWindow?.ViewModel.ShowMessage(
                $"Knock could not start its local gateway. {error.Message}",
                InfoBarSeverity.Error);
            return;
        }

        // True either when the runtime consumed an activation URI or when HandleActivationAsync
        // reported a failure in settings.
        var handledByRuntime = await HandleActivationAsync(activatedEventArgs);
        var invitation = Runtime.CurrentInvitation;
        // Settings takes precedence over a pending invitation. The flags are cleared once
        // consumed. The settings window has already read _forceOnboarding when it was created.
        if ((_showSettingsAtLaunch || _forceOnboarding) || handledByRuntime)
        {
            ShowSettings();
            _showSettingsAtLaunch = false;
            _forceOnboarding = false;
            return;
        }

        // A background launch presents the invitation without activating the window. With no
        // invitation, settings opens only when the gateway is not ready and the launch is not in
        // the background, so a ready background launch shows nothing.
        if (invitation is not null)
        {
            ShowInvitation(invitation, activateWindow: !_backgroundLaunch);
        }
        else if (!Runtime.CurrentGateway.IsReady && !_backgroundLaunch)
        {
            ShowSettings();
        }
    }

    public void ShowSettings()
    {
        // Created lazily on first use and reused afterwards.
        _settingsWindow ??= CreateSettingsWindow();
        _settingsWindow.ShowSettings();
    }

    public void ShowInvitation(InvitationPresentation invitation, bool activateWindow)
    {
        // A different invitation hides the current window first. The same window object is then
        // reused, because the ??= below keeps it.
        if (_invitationWindow is not null &&
            !string.Equals(_presentedInvitationId, invitation.Id, StringComparison.Ordinal))
        {
            DismissInvitationWindow();
        }

        // Built once with the design state and QA settings parsed at launch. Later flag changes do
        // not reach an existing window.
        _invitationWindow ??= new InvitationWindow(
            Runtime,
            _designInvitationState,
            _qaCapture,
            _qaCapture,
            _qaOutputPath);
        _presentedInvitationId = invitation.Id;
        // Sound is requested only for invitations without a task recovery error. The gate receives
        // the invitation id and decides whether to play.
        if (string.IsNullOrWhiteSpace(invitation.TaskRecoveryError))
        {
            _invitationSoundGate?.PlayIfNeeded(invitation.Id);
        }

        _invitationWindow.Present(invitation, activateWindow);
    }

    public async Task ShutdownAsync()
    {
        if (_shuttingDown)
        {
            return;
        }
        _shuttingDown = true;

        // Handlers are removed before the runtime shuts down, so events raised during shutdown no
        // longer reach the window logic.
        Runtime.InvitationReceived -= Runtime_InvitationReceived;
        Runtime.GatewayStateChanged -= Runtime_GatewayStateChanged;
        if (_appInstance is not null)
        {
            _appInstance.Activated -= AppInstance_Activated;
        }

        try
        {
            await Runtime.ShutdownAsync();
        }
        finally
        {
            // Runs in finally, so windows close, resources are released and the app exits even if
            // the runtime shutdown throws.
            _invitationWindow?.CloseForShutdown();
            _settingsWindow?.CloseForShutdown();
            DisposeTrayIcon();
            DisposeInvitationSound();
            Exit();
        }
    }

    private SettingsWindow CreateSettingsWindow()
    {
        var window = new SettingsWindow(Runtime, _forceOnboarding, _qaCapture);
        window.QuitRequested += async (_, _) => await ShutdownAsync();
        return window;
    }

    private void Runtime_InvitationReceived(object? sender, InvitationReceivedEventArgs e)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            // The runtime's current invitation is read instead of the event args. Null means
            // nothing is pending.
            var invitation = Runtime.CurrentInvitation;
            if (invitation is null)
            {
                // While the window is resolving the invitation itself, only the id is forgotten
                // and the window stays visible.
                if (_invitationWindow?.IsResolvingLocally == true)
                {
                    _presentedInvitationId = null;
                    return;
                }
                DismissInvitationWindow();
            }
            else
            {
                // Runtime-driven updates present the invitation without activating the window.
                ShowInvitation(invitation, activateWindow: false);
            }
        });
    }

    private void Runtime_GatewayStateChanged(object? sender, GatewayStateChangedEventArgs e)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            // Order of checks: ready, then error stage or attention message, otherwise connecting.
            // TrayStatusText applies the same order.
            _trayIcon?.UpdateTooltip(e.Gateway.IsReady ? "Knock — Ready" :
                e.Gateway.SetupStage == SetupStage.Error ||
                !string.IsNullOrWhiteSpace(e.Gateway.AttentionMessage) ? "Knock — Needs attention" :
                "Knock — Connecting");
        });
    }

    private void AppInstance_Activated(object? sender, AppActivationArguments args)
    {
        _dispatcherQueue.TryEnqueue(async () =>
        {
            // The handled result is ignored here. Only whether an invitation is now pending
            // decides which window appears.
            await HandleActivationAsync(args);
            if (Runtime.CurrentInvitation is { } invitation)
            {
                _showSettingsAtLaunch = false;
                _forceOnboarding = false;
                ShowInvitation(invitation, activateWindow: true);
            }
            else
            {
                // Without a pending invitation, an activation opens the
                // management surface.
                DismissInvitationWindow();
                ShowSettings();
            }
        });
    }

    private void DismissInvitationWindow()
    {
        _presentedInvitationId = null;
        // Hidden rather than closed, so ShowInvitation can reuse the same window.
        _invitationWindow?.AppWindow.Hide();
    }

    private void InitializeTrayIcon()
    {
        // QA capture launches run without a tray icon.
        if (_qaCapture || _trayIcon is not null)
        {
            return;
        }

        try
        {
            // The providers are lambdas that read Runtime when called, so tray text and idle state
            // follow the runtime's current state.
            var trayIcon = new WindowsTrayIconService(
                "Knock — Connecting",
                isDebug: Runtime is DesignTimeWindowsAppRuntime,
                isIdlePredicate: () => Runtime.CurrentInvitation is null,
                statusTextProvider: TrayStatusText,
                usernameProvider: () => Runtime.CurrentGateway.KnockUsername);
            trayIcon.ShowRequested += TrayIcon_ShowRequested;
            trayIcon.MenuCommandInvoked += TrayIcon_MenuCommandInvoked;
            // Assigned before Start, so that if Start throws, DisposeTrayIcon in the catch can
            // unsubscribe and dispose it. The app then keeps running without a tray icon.
            _trayIcon = trayIcon;
            trayIcon.Start();
        }
        catch
        {
            DisposeTrayIcon();
        }
    }

    private void TrayIcon_ShowRequested(object? sender, EventArgs e)
    {
        _dispatcherQueue.TryEnqueue(OpenPrimarySurface);
    }

    private void TrayIcon_MenuCommandInvoked(object? sender, TrayMenuCommandEventArgs e)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            switch (e.Command)
            {
                case TrayMenuCommand.Open:
                    OpenPrimarySurface();
                    break;
                case TrayMenuCommand.Settings:
                    ShowSettings();
                    break;
                case TrayMenuCommand.CopyUsername:
                    CopyUsernameToClipboard();
                    break;
                case TrayMenuCommand.Preview:
                    // Replaying the preview works only with the design-time runtime and only when
                    // no invitation is pending.
                    if (Runtime is DesignTimeWindowsAppRuntime design && Runtime.CurrentInvitation is null)
                    {
                        design.ReplayPreviewInvitation();
                    }
                    break;
                case TrayMenuCommand.Exit:
                    // Fire-and-forget. The _shuttingDown guard absorbs repeated Exit clicks.
                    _ = ShutdownAsync();
                    break;
            }
        });
    }

    private void OpenPrimarySurface()
    {
        if (Runtime.CurrentInvitation is { } invitation)
        {
            ShowInvitation(invitation, activateWindow: true);
            return;
        }

        ShowSettings();
    }

    private void CopyUsernameToClipboard()
    {
        // Trimmed first, so a username made only of whitespace also results in nothing being
        // copied.
        var username = Runtime.CurrentGateway.KnockUsername?.Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        try
        {
            WindowsAppComposition.CopyToClipboard(username);
        }
        catch
        {
            // Clipboard access may be denied by another app holding it;
            // a failed copy is ignored.
        }
    }

    private string TrayStatusText()
    {
        var gateway = Runtime.CurrentGateway;
        return gateway.IsReady ? "Knock is running" :
            gateway.SetupStage == SetupStage.Error || !string.IsNullOrWhiteSpace(gateway.AttentionMessage)
                ? "Knock needs attention"
                : "Knock is connecting";
    }

    private void DisposeTrayIcon()
    {
        // The field is cleared before disposing, so a repeated call finds null and returns.
        var trayIcon = _trayIcon;
        _trayIcon = null;
        if (trayIcon is null)
        {
            return;
        }
        trayIcon.ShowRequested -= TrayIcon_ShowRequested;
        trayIcon.MenuCommandInvoked -= TrayIcon_MenuCommandInvoked;
        trayIcon.Dispose();
    }

    private void InitializeInvitationSound()
    {
        if (_invitationSoundPlayer is not null)
        {
            return;
        }

        // The sound file is resolved under the Assets folder of the app's base directory.
        var invitationSoundPlayer = new WindowsInvitationSoundPlayer(Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "IncomingInvitation.mp3"));
        _invitationSoundPlayer = invitationSoundPlayer;
        _invitationSoundGate = new InvitationSoundPlaybackGate(
            invitationSoundPlayer.PlayIncomingInvitation);
    }

    private void DisposeInvitationSound()
    {
        // The gate is dropped before the player is disposed, so nothing can request playback
        // through a disposed player.
        _invitationSoundGate = null;
        _invitationSoundPlayer?.Dispose();
        _invitationSoundPlayer = null;
    }

    private IWindowsAppRuntime CreateRuntime()
    {
        // Any preview, onboarding or invitation-state switch selects the design-time runtime. A
        // failure to compose the production runtime is wrapped in a runtime object instead of
        // escaping OnLaunched.
        if (_previewInvitation || _forceOnboarding || _designInvitationState is not null)
        {
            return new DesignTimeWindowsAppRuntime();
        }

        try
        {
            return WindowsAppComposition.CreateProductionRuntime();
        }
        catch (Exception exception)
        {
            return new FailedStartupWindowsAppRuntime(exception);
        }
    }

    private async Task<bool> HandleActivationAsync(AppActivationArguments arguments)
    {
        // Runtimes that do not implement the activation interface never handle activations.
        if (Runtime is not IActivationAwareWindowsAppRuntime activationAwareRuntime)
        {
            return false;
        }

        var uri = arguments.Kind switch
        {
            ExtendedActivationKind.Protocol when arguments.Data is global::Windows.ApplicationModel.Activation.ProtocolActivatedEventArgs protocol => protocol.Uri,
            ExtendedActivationKind.Launch when arguments.Data is global::Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch => FindActivationUri(launch.Arguments) ?? _argumentActivationUri,
            _ => _argumentActivationUri
        };
        // Consumed here, so later Activated events do not replay the launch URI.
        _argumentActivationUri = null;
        if (uri is null)
        {
            return false;
        }

        try
        {
            return await activationAwareRuntime.HandleActivationUriAsync(uri);
        }
        catch (Exception exception)
        {
            ShowSettings();
            _settingsWindow?.ViewModel.ShowMessage(
                $"Knock could not open this invitation link. {exception.Message}",
                InfoBarSeverity.Error);
            // Returning true makes OnLaunched show settings, where the error message is visible,
            // instead of an invitation.
            return true;
        }
    }

    private void ParseLaunchArguments(string? arguments)
    {
        // Tokens are split on single spaces, so a quoted value containing spaces ends up in
        // several tokens. Switches match whole tokens, ignoring case.
        var tokens = (arguments ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _showSettingsAtLaunch = tokens.Any(token => token.Equals("--settings", StringComparison.OrdinalIgnoreCase));
        _forceOnboarding = tokens.Any(token => token.Equals("--onboarding", StringComparison.OrdinalIgnoreCase));
        _previewInvitation = tokens.Any(token => token.Equals("--preview-invitation", StringComparison.OrdinalIgnoreCase));
        _qaCapture = tokens.Any(token => token.Equals("--qa-capture", StringComparison.OrdinalIgnoreCase));
        // Split('=', 2) keeps any later '=' inside the value. Example: --qa-output="C:\out" yields
        // C:\out once the quotes are trimmed.
        _qaOutputPath = tokens.FirstOrDefault(token => token.StartsWith("--qa-output=", StringComparison.OrdinalIgnoreCase))?
            .Split('=', 2)[1].Trim('"');
        // Giving an output path turns on QA capture even without --qa-capture.
        _qaCapture |= !string.IsNullOrWhiteSpace(_qaOutputPath);
        _backgroundLaunch = tokens.Any(token => token.Equals("--background", StringComparison.OrdinalIgnoreCase));
        _argumentActivationUri = FindActivationUri(arguments);
        // Quotes are not trimmed here. Even "--invitation-state=" yields an empty, non-null
        // string, which still selects the design-time runtime.
        _designInvitationState = tokens.FirstOrDefault(token => token.StartsWith("--invitation-state=", StringComparison.OrdinalIgnoreCase))?
            .Split('=', 2)[1];
    }

    private static Uri? FindActivationUri(string? arguments)
    {
        foreach (var token in (arguments ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Quotes are stripped, and only absolute URIs with the knock or https scheme count.
            // The first match in token order wins.
            if (Uri.TryCreate(token.Trim('"'), UriKind.Absolute, out var uri) &&
                (uri.Scheme.Equals("knock", StringComparison.OrdinalIgnoreCase) ||
                 uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                return uri;
            }
        }
        return null;
    }
}
