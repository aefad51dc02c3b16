/*
 * Backs a settings page: it mirrors a gateway state snapshot from the runtime and exposes it as
 * display text, visibilities and flags for XAML binding. Every user action goes through
 * RunActionAsync. That method sets IsBusy, awaits the runtime call, then pulls CurrentGateway back
 * from the runtime and shows a success or error message. ApplyGateway is where new state enters.
 * It replaces Gateway, refreshes the username draft unless an edit is open, and raises change
 * notifications for every derived property, because none of them is stored. Username editing is a
 * small mode that BeginUsernameEdit, CancelUsernameEdit and a successful save switch on and off.
 */
using System.Text.RegularExpressions;
using Knock.Windows.App.Composition;
using Knock.Windows.App.Presentation;
using Knock.Windows.App.Runtime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Knock.Windows.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The first character must be a letter or digit, followed by 2–31 letters, digits, dots,
    /// underscores or hyphens, for 3–32 characters in all. For example, "a.b" matches, "ab" fails
    /// because only one character follows the first, and "_abc" fails on its first character.
    /// </summary>
    private const string UsernamePattern = "^[A-Za-z0-9][A-Za-z0-9._-]{2,31}$";

    private readonly IWindowsAppRuntime _runtime;
    /// <summary>
    /// The last snapshot taken from the runtime. The constructor reads it once; after that, only
    /// ApplyGateway replaces it.
    /// </summary>
    private GatewayPresentation _gateway;
    private bool _isBusy;
    private bool _isEditingUsername;
    private string? _message;
    private InfoBarSeverity _messageSeverity;
    private string _usernameDraft = string.Empty;

    public SettingsViewModel(IWindowsAppRuntime runtime)
    {
        _runtime = runtime;
        _gateway = runtime.CurrentGateway;
        // Must come after the _gateway assignment, because KnockUsernameValue reads Gateway.
        _usernameDraft = KnockUsernameValue;
    }

    public GatewayPresentation Gateway
    {
        get => _gateway;
        private set => SetProperty(ref _gateway, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Dependents are raised only when the value actually changes, because SetProperty
            // returns false for an equal value.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(SetupProgressActive));
                OnPropertyChanged(nameof(SetupProgressVisibility));
                OnPropertyChanged(nameof(BusyVisibility));
                OnPropertyChanged(nameof(ControlsEnabled));
                OnPropertyChanged(nameof(CanSaveUsername));
            }
        }
    }

    public bool IsEditingUsername
    {
        get => _isEditingUsername;
        private set
        {
            if (SetProperty(ref _isEditingUsername, value))
            {
                OnPropertyChanged(nameof(UsernameViewVisibility));
                OnPropertyChanged(nameof(UsernameEditVisibility));
            }
        }
    }

    public string UsernameDraft
    {
        get => _usernameDraft;
        set
        {
            // Raises the dependents only on a real change. This keeps the Save button's enabled
            // state in step with each keystroke.
            if (SetProperty(ref _usernameDraft, value))
            {
                OnPropertyChanged(nameof(CanSaveUsername));
                OnPropertyChanged(nameof(UsernameValidationMessage));
            }
        }
    }

    public string? Message
    {
        get => _message;
        private set
        {
            // The rewrite runs before the comparison, so equality is checked on the rewritten
            // text. Setting the same text twice raises nothing, which is why RunActionAsync clears
            // the message to null first.
            if (SetProperty(ref _message, ChatGptFacingCopy(value)))
                OnPropertyChanged(nameof(IsMessageOpen));
        }
    }

    public InfoBarSeverity MessageSeverity
    {
        get => _messageSeverity;
        private set => SetProperty(ref _messageSeverity, value);
    }

    public bool IsMessageOpen => !string.IsNullOrWhiteSpace(Message);

    public Visibility OnboardingVisibility => Gateway.IsReady ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DiagnosticsVisibility => Gateway.IsReady ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AttentionVisibility => string.IsNullOrWhiteSpace(Gateway.AttentionMessage)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility UsernameViewVisibility => IsEditingUsername ? Visibility.Collapsed : Visibility.Visible;
    public Visibility UsernameEditVisibility => IsEditingUsername ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AvatarResetVisibility => HasCustomAvatar ? Visibility.Visible : Visibility.Collapsed;
    public bool ControlsEnabled => !IsBusy;
    /// <summary>
    /// True either while an action runs or while the runtime reports one of the two in-progress
    /// stages. For example, the progress indicator stays on after an action finishes if the stage
    /// is still InstallingPlugin.
    /// </summary>
    public bool SetupProgressActive => IsBusy || Gateway.SetupStage is SetupStage.Discovering or SetupStage.InstallingPlugin;
    public Visibility SetupProgressVisibility => SetupProgressActive ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BusyVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;
    public bool LaunchAtLogin => Gateway.LaunchAtLogin;

    public string AccountName => string.IsNullOrWhiteSpace(Gateway.LocalAccountName)
        ? "Local ChatGPT account"
        : Gateway.LocalAccountName.Trim();

    public string KnockUsernameValue => Gateway.KnockUsername?.Trim().TrimStart('@') ?? string.Empty;

    public bool HasKnockUsername => !string.IsNullOrWhiteSpace(KnockUsernameValue);

    public string KnockUsernameDisplay => HasKnockUsername
        ? KnockUsernameValue
        : "Not configured";

    /// <summary>
    /// Prefers the username over the account name when a username is set.
    /// </summary>
    public string AccountInitials => InitialsFor(AccountName, KnockUsernameValue);
    /// <summary>
    /// Evaluated on every read, so each change notification for this property creates a new image
    /// object.
    /// </summary>
    public ImageSource? AvatarImageSource => CreateAvatarImageSource(
        Gateway.KnockAvatarUrl,
        Gateway.KnockIdentifier);
    public bool HasCustomAvatar => !string.IsNullOrWhiteSpace(Gateway.KnockAvatarUrl);
    public string AvatarTitle => HasCustomAvatar ? "Custom avatar" : "Gravatar";

    public string AvatarDescription => HasCustomAvatar
        ? "Visible when you collaborate through Knock."
        : "Your account avatar is used by default.";

    public string IdentityAccessibilityName => HasKnockUsername
        ? $"Knock identity. Username {KnockUsernameDisplay}."
        : "Knock identity. Username not configured.";

    /// <summary>
    /// The check is made against the trimmed draft, so " abc " counts as savable, in line with the
    /// trim in SaveUsernameAsync.
    /// </summary>
    public bool CanSaveUsername => !IsBusy && IsValidUsername(UsernameDraft);
    /// <summary>
    /// Fixed text that describes the same 3–32 rule as UsernamePattern. It does not change with the
    /// draft.
    /// </summary>
    public string UsernameValidationMessage =>
        "3–32 characters: letters, numbers, dots, dashes, or underscores.";

    public string StatusTitle => Gateway.IsReady ? "Knock is running" : "Knock needs attention";

    public string StatusDescription => Gateway.IsReady
        ? "Start and manage every collaboration from ChatGPT."
        : ChatGptFacingCopy(Gateway.AttentionMessage) ?? "Reconnect below, then return to ChatGPT.";

    public string ChatGptIdentityDetail => Gateway.ChatGptAccountDetected
        ? AccountName
        : "Reconnect required";

    public string ChatGptConnectionDetail => Gateway.PluginInstalled
        ? "Connected"
        : "Needs attention";

    public string ComputerDetail => Gateway.LoopbackGatewayReady ? "Ready" : "Needs attention";
    public string CollaborationDetail => Gateway.KnockCloudReachable ? "Connected" : "Offline";
    public string ServerDetail => Gateway.KnockCloudReachable ? "Connected" : "Unavailable";

    public string ConnectedAccountDetail => string.IsNullOrWhiteSpace(Gateway.KnockIdentifier)
        ? AccountName
        : Gateway.KnockIdentifier.Trim();

    /// <summary>
    /// Authority is the host and port of the endpoint, shown only while the loopback gateway is
    /// ready.
    /// </summary>
    public string LocalGatewayDetail => Gateway.LoopbackGatewayReady ? LocalMcpProxy.Endpoint.Authority : "Unavailable";

    public string SetupEyebrow => "ONE-TIME SETUP";

    public string SetupTitle => Gateway.SetupStage switch
    {
        SetupStage.Discovering => "Finding ChatGPT on this PC",
        SetupStage.NeedsSignIn => "Connect your local ChatGPT account",
        SetupStage.InstallingPlugin => "Knock is finishing setup",
        SetupStage.Error => "Setup needs your attention",
        _ => "Knock is ready"
    };

    public string SetupDescription => Gateway.SetupStage switch
    {
        SetupStage.Discovering => "Knock is detecting ChatGPT and preparing its local connection.",
        SetupStage.NeedsSignIn => "Your identity comes from the account already used by ChatGPT.",
        SetupStage.InstallingPlugin => "Connecting Knock to ChatGPT…",
        SetupStage.Error => ChatGptFacingCopy(Gateway.AttentionMessage) ?? "Try again, then return to ChatGPT.",
        _ => "You can close this window. Knock will keep running in the background."
    };

    public string SetupActionLabel => Gateway.SetupStage switch
    {
        SetupStage.NeedsSignIn => "Continue in ChatGPT",
        SetupStage.Error => "Try again",
        _ => "Check again"
    };

    public string CodexStepStatus => Gateway.CodexDetected ? "Detected" : "Searching";
    public string AccountStepStatus => Gateway.ChatGptAccountDetected ? "Account detected" : "Sign-in required";
    /// <summary>
    /// Reports "Ready" only when both flags are set. Otherwise it reports "Configuring" during
    /// InstallingPlugin and "Waiting" for any other stage.
    /// </summary>
    public string GatewayStepStatus => Gateway.PluginInstalled && Gateway.LoopbackGatewayReady
        ? "Ready"
        : Gateway.SetupStage == SetupStage.InstallingPlugin ? "Configuring" : "Waiting";

    public string AppVersion => Gateway.AppVersion;
    public string GatewayVersion => Gateway.GatewayVersion;

    /// <summary>
    /// Assigning Gateway raises only its own change. The derived properties follow from
    /// NotifyGatewayProperties at the end.
    /// </summary>
    public void ApplyGateway(GatewayPresentation gateway)
    {
        Gateway = gateway;
        // An open edit keeps what the user typed when new state arrives; otherwise the draft
        // follows the gateway. The field is written directly, so only UsernameDraft is raised
        // here, and CanSaveUsername is raised in the list below.
        if (!IsEditingUsername)
        {
            _usernameDraft = KnockUsernameValue;
            OnPropertyChanged(nameof(UsernameDraft));
        }
        NotifyGatewayProperties();
    }

    public void BeginUsernameEdit()
    {
        // Resets the draft to the current value first, so text from an earlier abandoned edit does
        // not carry over.
        UsernameDraft = KnockUsernameValue;
        IsEditingUsername = true;
    }

    public void CancelUsernameEdit()
    {
        UsernameDraft = KnockUsernameValue;
        IsEditingUsername = false;
    }

    public async Task SaveUsernameAsync(CancellationToken cancellationToken = default)
    {
        var username = UsernameDraft.Trim();
        // An invalid draft returns silently: no runtime call and no message.
        if (!IsValidUsername(username)) return;

        var didSave = await RunActionAsync(
            () => _runtime.UpdateUsernameAsync(username, cancellationToken),
            "Username updated.");
        // A failed or canceled save leaves edit mode open with the draft intact, so the user can
        // correct it and try again.
        if (didSave) IsEditingUsername = false;
    }

    public async Task UploadAvatarAsync(
        ReadOnlyMemory<byte> content,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        await RunActionAsync(
            () => _runtime.UploadAvatarAsync(content, contentType, cancellationToken),
            "Avatar updated.");
    }

    public async Task ResetAvatarAsync(CancellationToken cancellationToken = default)
    {
        await RunActionAsync(
            () => _runtime.ResetAvatarAsync(cancellationToken),
            "Gravatar restored.");
    }

    public async Task UpdateLaunchAtLoginAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Returning when the requested value already holds avoids a runtime round trip and a
        // success message for a setting that did not change.
        if (IsBusy || enabled == Gateway.LaunchAtLogin) return;

        await RunActionAsync(
            () => _runtime.UpdateLaunchAtLoginAsync(enabled, cancellationToken),
            enabled ? "Knock will start with Windows." : "Automatic startup is off.");
    }

    public async Task RetrySetupAsync(CancellationToken cancellationToken = default)
    {
        await RunActionAsync(() => _runtime.RetrySetupAsync(cancellationToken), "Setup is complete.");
    }

    public async Task RepairAsync(CancellationToken cancellationToken = default)
    {
        await RunActionAsync(() => _runtime.RepairAsync(cancellationToken), "Connection repaired.");
    }

    public async Task CopyDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        await RunActionAsync(
            () => _runtime.CopyDiagnosticsAsync(cancellationToken),
            "Diagnostics copied to the clipboard.");
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await RunActionAsync(() => _runtime.DisconnectAsync(cancellationToken), "This device was disconnected.");
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        await RunActionAsync(() => _runtime.ResetAsync(cancellationToken), "Local configuration was reset.");
    }

    public void ShowMessage(string message, InfoBarSeverity severity = InfoBarSeverity.Informational)
    {
        // Severity is set before the text, so when IsMessageOpen turns true the bar already has
        // the matching severity.
        MessageSeverity = severity;
        Message = message;
    }

    /// <summary>
    /// Runs one runtime action at a time and returns true only when the runtime reports success.
    /// </summary>
    private async Task<bool> RunActionAsync(Func<Task<RuntimeActionResult>> action, string successMessage)
    {
        // A second action started while one is running returns false right away and shows no
        // message.
        if (IsBusy) return false;

        IsBusy = true;
        // Clears the previous message, so the bar closes while the action runs and a repeat of the
        // same message is raised again.
        Message = null;
        RuntimeActionResult result;
        try
        {
            result = await action();
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false with no message. The finally block still clears IsBusy,
            // and Message stays null.
            return false;
        }
        catch (Exception exception)
        {
            // Any other exception becomes a failure result that carries the exception text.
            result = RuntimeActionResult.Failure(exception.Message);
        }
        finally
        {
            // IsBusy is cleared before the new state is applied, so CanSaveUsername and
            // ControlsEnabled are already correct when the message appears.
            IsBusy = false;
        }

        if (result.Succeeded)
        {
            // Reads the state back from the runtime instead of from the result. This works because
            // the runtime updates CurrentGateway before it returns.
            ApplyGateway(_runtime.CurrentGateway);
            ShowMessage(successMessage, InfoBarSeverity.Success);
            return true;
        }
        else
        {
            // Falls back to generic text when the failure carries no message.
            ShowMessage(result.ErrorMessage ?? "Knock could not complete this action.", InfoBarSeverity.Error);
            return false;
        }
    }

    /// <summary>
    /// Must name every property derived from Gateway. A property that is missing here keeps showing
    /// its old value in bindings after ApplyGateway runs.
    /// </summary>
    private void NotifyGatewayProperties()
    {
        OnPropertyChanged(nameof(OnboardingVisibility));
        OnPropertyChanged(nameof(DiagnosticsVisibility));
        OnPropertyChanged(nameof(AttentionVisibility));
        OnPropertyChanged(nameof(LaunchAtLogin));
        OnPropertyChanged(nameof(AccountName));
        OnPropertyChanged(nameof(KnockUsernameValue));
        OnPropertyChanged(nameof(HasKnockUsername));
        OnPropertyChanged(nameof(KnockUsernameDisplay));
        OnPropertyChanged(nameof(AccountInitials));
        OnPropertyChanged(nameof(AvatarImageSource));
        OnPropertyChanged(nameof(HasCustomAvatar));
        OnPropertyChanged(nameof(AvatarResetVisibility));
        OnPropertyChanged(nameof(AvatarTitle));
        OnPropertyChanged(nameof(AvatarDescription));
        OnPropertyChanged(nameof(IdentityAccessibilityName));
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(StatusDescription));
        OnPropertyChanged(nameof(ChatGptIdentityDetail));
        OnPropertyChanged(nameof(ChatGptConnectionDetail));
        OnPropertyChanged(nameof(ComputerDetail));
        OnPropertyChanged(nameof(CollaborationDetail));
        OnPropertyChanged(nameof(ServerDetail));
        OnPropertyChanged(nameof(ConnectedAccountDetail));
        OnPropertyChanged(nameof(LocalGatewayDetail));
        OnPropertyChanged(nameof(SetupTitle));
        OnPropertyChanged(nameof(SetupDescription));
        OnPropertyChanged(nameof(SetupActionLabel));
        OnPropertyChanged(nameof(CodexStepStatus));
        OnPropertyChanged(nameof(AccountStepStatus));
        OnPropertyChanged(nameof(GatewayStepStatus));
        OnPropertyChanged(nameof(AppVersion));
        OnPropertyChanged(nameof(GatewayVersion));
        OnPropertyChanged(nameof(SetupProgressActive));
        OnPropertyChanged(nameof(SetupProgressVisibility));
        OnPropertyChanged(nameof(BusyVisibility));
        OnPropertyChanged(nameof(CanSaveUsername));
    }

    private static bool IsValidUsername(string value) =>
        Regex.IsMatch(value.Trim(), UsernamePattern, RegexOptions.CultureInvariant);

    private static string? ChatGptFacingCopy(string? message) =>
        message?.Replace("Codex", "ChatGPT", StringComparison.OrdinalIgnoreCase);

    private static ImageSource? CreateAvatarImageSource(string? avatarUrl, string? identifier)
    {
        // Uses an https custom URL first, then a Gravatar URL built from the identifier; if
        // neither applies, the result is null.
        var uri = SafeHttpsUri(avatarUrl) ?? GravatarUri(identifier);
        // Decodes at a width of 128 pixels, the same size requested from Gravatar.
        return uri is null ? null : new BitmapImage(uri) { DecodePixelWidth = 128 };
    }

    private static Uri? SafeHttpsUri(string? rawUrl)
    {
        // Only absolute https URLs are kept. An http URL, a relative URL or null gives null, which
        // leads to the Gravatar fallback.
        return Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;
    }

    private static Uri? GravatarUri(string? identifier)
    {
        // The identifier is trimmed and lowercased before hashing. A value without '@' gives no
        // Gravatar URL.
        var normalized = identifier?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized) || !normalized.Contains('@'))
            return null;

        var hash = Convert.ToHexString(
            System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
        // Asks for a 128-pixel image; d=404 makes Gravatar answer with a 404 instead of a default
        // image when no avatar exists.
        return new Uri($"https://www.gravatar.com/avatar/{hash}?s=128&d=404");
    }

    private static string InitialsFor(string accountName, string? username)
    {
        var source = string.IsNullOrWhiteSpace(username) ? accountName : username;
        // Splits on spaces only. For example, "north star team" gives "NT" (first and last
        // fragments), and "alpha.beta" gives "A".
        var fragments = source.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return fragments.Length switch
        {
            0 => "K",
            1 => char.ToUpperInvariant(fragments[0][0]).ToString(),
            _ => string.Concat(char.ToUpperInvariant(fragments[0][0]), char.ToUpperInvariant(fragments[^1][0]))
        };
    }

}
