/*
 * Simulates the app runtime for design-time and preview use, with no real work behind it: each
 * action waits a fixed delay, then reports success. Gateway state is held as an immutable record.
 * Actions that change it build a new copy with a `with` expression, assign it to CurrentGateway,
 * and only then raise GatewayStateChanged, so handlers that read CurrentGateway see the new state.
 * Invitation state starts as a preview invitation and changes only through responding, presenting
 * or replaying.
 */
using Knock.Windows.App.Presentation;

namespace Knock.Windows.App.Runtime;

public sealed class DesignTimeWindowsAppRuntime : IWindowsAppRuntime
{
    /// <summary>
    /// Most actions wait this shorter delay. Accepting an invitation and retrying an accepted task
    /// wait the longer one below. Setup retry and repair use their own fixed 800 ms and 750 ms.
    /// </summary>
    private readonly TimeSpan _feedbackDelay = TimeSpan.FromMilliseconds(450);
    private readonly TimeSpan _runningPreviewDelay = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Starts populated, so a consumer that reads this before any InvitationReceived event still
    /// finds an invitation to show.
    /// </summary>
    public InvitationPresentation? CurrentInvitation { get; private set; } =
        InvitationPreview.CreatePreview();

    public GatewayPresentation CurrentGateway { get; private set; } = ReadyGateway();

    public event EventHandler<InvitationReceivedEventArgs>? InvitationReceived;
    public event EventHandler<GatewayStateChangedEventArgs>? GatewayStateChanged;

    /// <summary>
    /// Publishes the current state once with no delay, giving subscribers attached before this call
    /// a starting snapshot.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return Task.CompletedTask;
    }

    public async Task<RuntimeActionResult> RespondToInvitationAsync(
        InvitationPresentation invitation,
        InvitationDecision decision,
        string? note,
        CancellationToken cancellationToken = default)
    {
        // If the token is canceled, Task.Delay throws before the next line runs, so a canceled
        // response leaves the invitation in place.
        await Task.Delay(decision == InvitationDecision.Accept ? _runningPreviewDelay : _feedbackDelay, cancellationToken);
        // Cleared for every decision, and no event is raised for the change. The note is not used.
        CurrentInvitation = null;
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> RetryAcceptedTaskAsync(
        InvitationPresentation invitation,
        CancellationToken cancellationToken = default)
    {
        await Task.Delay(_runningPreviewDelay, cancellationToken);
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> UpdateLaunchAtLoginAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await Task.Delay(_feedbackDelay, cancellationToken);
        // Only LaunchAtLogin changes; every other field carries over from the current record.
        CurrentGateway = CurrentGateway with { LaunchAtLogin = enabled };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> UpdateUsernameAsync(
        string username,
        CancellationToken cancellationToken = default)
    {
        await Task.Delay(_feedbackDelay, cancellationToken);
        // Both names take the same value, so the account name and the username stay equal after
        // this call.
        CurrentGateway = CurrentGateway with { LocalAccountName = username, KnockUsername = username };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> UploadAvatarAsync(
        ReadOnlyMemory<byte> content,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        // Only waits. The avatar URL is left as it was, and no state event is raised.
        await Task.Delay(_feedbackDelay, cancellationToken);
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> ResetAvatarAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(_feedbackDelay, cancellationToken);
        CurrentGateway = CurrentGateway with { KnockAvatarUrl = null };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> RetrySetupAsync(CancellationToken cancellationToken = default)
    {
        // Works in two phases. If the token is canceled during the 800 ms wait, the state stays at
        // InstallingPlugin with the attention message cleared.
        CurrentGateway = CurrentGateway with
        {
            SetupStage = SetupStage.InstallingPlugin,
            AttentionMessage = null
        };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        await Task.Delay(TimeSpan.FromMilliseconds(800), cancellationToken);
        // Replaces the whole state with a fresh ready record and carries over only LaunchAtLogin.
        // Earlier username or avatar changes revert to the values in ReadyGateway.
        CurrentGateway = ReadyGateway() with { LaunchAtLogin = CurrentGateway.LaunchAtLogin };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> RepairAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(750), cancellationToken);
        CurrentGateway = ReadyGateway() with { LaunchAtLogin = CurrentGateway.LaunchAtLogin };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> CopyDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(_feedbackDelay, cancellationToken);
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(_feedbackDelay, cancellationToken);
        // Keeps the plugin and loopback flags as they were; only the stage, the account flag and
        // the attention text change.
        CurrentGateway = CurrentGateway with
        {
            SetupStage = SetupStage.NeedsSignIn,
            ChatGptAccountDetected = false,
            AttentionMessage = "Reconnect your local ChatGPT account to continue."
        };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return RuntimeActionResult.Success();
    }

    public async Task<RuntimeActionResult> ResetAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(_feedbackDelay, cancellationToken);
        // Clears every setup flag except CodexDetected and KnockCloudReachable, and puts the stage
        // back to Discovering.
        CurrentGateway = CurrentGateway with
        {
            SetupStage = SetupStage.Discovering,
            ChatGptAccountDetected = false,
            PluginInstalled = false,
            LoopbackGatewayReady = false,
            AttentionMessage = null
        };
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return RuntimeActionResult.Success();
    }

    public Task ShutdownAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Raises no event, so it only affects code that reads CurrentInvitation or CurrentGateway
    /// after the call.
    /// </summary>
    public void UseOnboardingScenario()
    {
        CurrentInvitation = null;
        CurrentGateway = CurrentGateway with
        {
            SetupStage = SetupStage.NeedsSignIn,
            ChatGptAccountDetected = false,
            PluginInstalled = false,
            LoopbackGatewayReady = false,
            AttentionMessage = "One final setup step is required."
        };
    }

    public void PresentInvitation(InvitationPresentation invitation)
    {
        // Stored before the event is raised, so a handler that reads CurrentInvitation gets the
        // same invitation it was passed.
        CurrentInvitation = invitation;
        InvitationReceived?.Invoke(this, new InvitationReceivedEventArgs(invitation));
    }

    public void ReplayPreviewInvitation() => PresentInvitation(InvitationPreview.CreatePreview());

    /// <summary>
    /// Builds a new record on each call, so the retry and repair paths never share an instance.
    /// </summary>
    private static GatewayPresentation ReadyGateway() => new(
        SetupStage: SetupStage.Ready,
        LocalAccountName: "Sample User",
        CodexDetected: true,
        ChatGptAccountDetected: true,
        PluginInstalled: true,
        LoopbackGatewayReady: true,
        KnockCloudReachable: true,
        LaunchAtLogin: false,
        AppVersion: "1.0.0-preview",
        GatewayVersion: "desktop-boundaries.v1",
        AttentionMessage: null,
        KnockUsername: "sampleuser",
        KnockIdentifier: "sample.user@example.com");
}
