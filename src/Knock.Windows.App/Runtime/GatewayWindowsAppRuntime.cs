using System.Text;
using Knock.Windows.App.Presentation;
using Knock.Windows.Contracts;
using Knock.Windows.Core;
using AppDecision = Knock.Windows.App.Presentation.InvitationDecision;
using AppInvitation = Knock.Windows.App.Presentation.InvitationPresentation;

namespace Knock.Windows.App.Runtime;

/// <summary>
/// The production runtime: follows the gateway's snapshots and invitations, maps them for the windows and runs the
/// gateway commands behind each action.
/// </summary>
public sealed class GatewayWindowsAppRuntime : IActivationAwareWindowsAppRuntime
{
    private readonly IGatewayRuntime _gateway;
    private readonly string _appVersion;
    private readonly Func<CancellationToken, Task> _forgetCollaborations;
    private readonly Action<string> _copyText;
    /// <summary>
    /// Gateway invitations keyed by EventId, the value presented as Id. Locking this dictionary
    /// also guards CurrentInvitation.
    /// </summary>
    private readonly Dictionary<string, IncomingInvitation> _invitations = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled only by ShutdownAsync, which ends both observer loops.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private GatewaySnapshot? _snapshot;
    private Task _observers = Task.CompletedTask;

    public GatewayWindowsAppRuntime(
        IGatewayRuntime gateway,
        string appVersion,
        Func<CancellationToken, Task> forgetCollaborations,
        Action<string> copyText)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);
        _appVersion = appVersion;
        _forgetCollaborations = forgetCollaborations ?? throw new ArgumentNullException(nameof(forgetCollaborations));
        _copyText = copyText ?? throw new ArgumentNullException(nameof(copyText));
        // Until a snapshot is applied the presentation reads Discovering.
        CurrentGateway = Present(null, appVersion);
    }

    public AppInvitation? CurrentInvitation { get; private set; }

    public GatewayPresentation CurrentGateway { get; private set; }

    public event EventHandler<InvitationReceivedEventArgs>? InvitationReceived;
    public event EventHandler<GatewayStateChangedEventArgs>? GatewayStateChanged;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Observers start before bootstrap and run on the thread pool, so both events can be
        // raised off the caller's thread.
        _observers = Task.WhenAll(
            Task.Run(() => FollowSnapshotsAsync(_lifetime.Token)),
            Task.Run(() => FollowInvitationsAsync(_lifetime.Token)));
        // Bootstrap results and observed snapshots both go through Apply; whichever applies last
        // sets CurrentGateway.
        Apply(await _gateway.ExecuteAsync(new BootstrapCommand(), cancellationToken).ConfigureAwait(false));
    }

    public Task<bool> HandleActivationUriAsync(Uri activationUri, CancellationToken cancellationToken = default) =>
        _gateway.HandleActivationUriAsync(activationUri, cancellationToken).AsTask();

    public async Task<RuntimeActionResult> RespondToInvitationAsync(
        AppInvitation invitation,
        AppDecision decision,
        string? note,
        CancellationToken cancellationToken = default)
    {
        // Only invitations received from the gateway and not yet cleared can be answered; anything
        // else is reported stale.
        if (Find(invitation) is not { } incoming)
        {
            return new RuntimeActionResult(false, "This request is no longer available.", IsStale: true);
        }

        // The App and contract decisions are separate enums, mapped one to one.
        var input = new InvitationDecisionInput(
            decision == AppDecision.Accept ? Contracts.InvitationDecision.Accept : Contracts.InvitationDecision.Decline,
            note);
        return await DecideAsync(incoming, () => _gateway.RespondAsync(incoming, input, cancellationToken)).ConfigureAwait(false);
    }

    public async Task<RuntimeActionResult> RetryAcceptedTaskAsync(AppInvitation invitation, CancellationToken cancellationToken = default)
    {
        if (Find(invitation) is not { } incoming)
        {
            return new RuntimeActionResult(false, "This request is no longer available.", IsStale: true);
        }

        var result = await DecideAsync(incoming, () => _gateway.RetryTaskAsync(incoming, cancellationToken)).ConfigureAwait(false);
        // A retry that still fails to launch is reported as a plain failure carrying the launch
        // error; the cached invitation keeps that error.
        return result.AcceptedTaskNeedsRetry ? RuntimeActionResult.Failure(result.ErrorMessage!) : result;
    }

    public Task<RuntimeActionResult> UpdateLaunchAtLoginAsync(bool enabled, CancellationToken cancellationToken = default) =>
        RunAsync(new SetLaunchAtLoginCommand(enabled), cancellationToken);

    public Task<RuntimeActionResult> UpdateUsernameAsync(string username, CancellationToken cancellationToken = default) =>
        RunAsync(new UpdateUsernameCommand(username), cancellationToken);

    public Task<RuntimeActionResult> UploadAvatarAsync(ReadOnlyMemory<byte> content, string contentType, CancellationToken cancellationToken = default) =>
        RunAsync(new UploadAvatarCommand(content, contentType), cancellationToken);

    public Task<RuntimeActionResult> ResetAvatarAsync(CancellationToken cancellationToken = default) =>
        RunAsync(new ResetAvatarCommand(), cancellationToken);

    /// <summary>
    /// NeedsSignIn runs sign-in, any other stage reruns bootstrap; both fail unless the gateway
    /// ends up ready.
    /// </summary>
    public Task<RuntimeActionResult> RetrySetupAsync(CancellationToken cancellationToken = default) =>
        RunAsync(CurrentGateway.SetupStage == SetupStage.NeedsSignIn ? new SignInCommand() : new BootstrapCommand(), cancellationToken, requireReady: true);

    public Task<RuntimeActionResult> RepairAsync(CancellationToken cancellationToken = default) =>
        RunAsync(new RefreshCommand(), cancellationToken, requireReady: true);

    public Task<RuntimeActionResult> DisconnectAsync(CancellationToken cancellationToken = default) =>
        RunAsync(new DisconnectDeviceCommand(), cancellationToken);

    public async Task<RuntimeActionResult> ResetAsync(CancellationToken cancellationToken = default)
    {
        var result = await RunAsync(new ResetConfigurationCommand(), cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return result;
        }

        // Records are forgotten only after the configuration reset succeeded; if forgetting
        // throws, the reset stands and invitations stay cached.
        try
        {
            await _forgetCollaborations(cancellationToken).ConfigureAwait(false);
            // Null clears every cached invitation.
            ClearInvitation(null);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return RuntimeActionResult.Failure("Knock could not remove its collaboration records: " + exception.Message);
        }
    }

    public Task<RuntimeActionResult> CopyDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any exception from copying becomes a failure result.
            _copyText(Diagnostics());
            return Task.FromResult(RuntimeActionResult.Success());
        }
        catch (Exception exception)
        {
            return Task.FromResult(RuntimeActionResult.Failure("Knock could not copy its diagnostics: " + exception.Message));
        }
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        // Cancel first so the observer loops end; their OperationCanceledException is expected and
        // swallowed, while gateway shutdown errors still propagate.
        _lifetime.Cancel();
        await _gateway.ShutdownAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _observers.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Stage rules, first match wins: running is Ready; bridge unavailable is Error; bridge
    /// disconnected or not configured is NeedsSignIn; any MCP, plugin or connection error is Error;
    /// otherwise InstallingPlugin.
    /// </summary>
    internal static GatewayPresentation Present(GatewaySnapshot? snapshot, string appVersion)
    {
        if (snapshot is null)
        {
            return new GatewayPresentation(SetupStage.Discovering, string.Empty, false, false, false, false, false, false, appVersion, string.Empty);
        }

        var runtime = snapshot.Runtime;
        var bridge = snapshot.Bridge;
        // MCP error first, then plugin error, then connection error.
        var failure = runtime.McpError ?? runtime.PluginError ?? snapshot.Connection.Error;
        var (stage, attention) = snapshot.IsRunning ? (SetupStage.Ready, (string?)null)
            : !bridge.Available ? (SetupStage.Error, bridge.Detail)
            : !bridge.Connected || !snapshot.Configured ? (SetupStage.NeedsSignIn, snapshot.Connection.Error ?? (bridge.Connected ? null : bridge.Detail))
            : failure is not null ? (SetupStage.Error, failure)
            : (SetupStage.InstallingPlugin, null);
        var user = snapshot.Settings.User;
        // The account name prefers the bridge e-mail over the user's display name. Only the
        // leading part of the contract version is kept: "3.2.0" gives "desktop-boundaries.v3".
        return new GatewayPresentation(
            stage,
            bridge.Account?.Email ?? user?.DisplayName ?? string.Empty,
            bridge.Available,
            bridge.Connected,
            runtime.PluginReady,
            runtime.McpReady,
            snapshot.Configured && snapshot.Connection.Connected,
            snapshot.Settings.LaunchAtLogin,
            appVersion,
            "desktop-boundaries.v" + runtime.RealtimeContract.FixtureContractVersion.Split('.')[0],
            attention,
            user?.Username,
            user?.Identifier,
            user?.AvatarUrl.AbsoluteUri);
    }

    /// <summary>
    /// A summary identical to the goal, compared ordinally, becomes a null RequestNote.
    /// </summary>
    internal static AppInvitation Present(IncomingInvitation invitation) => new(
        invitation.EventId,
        invitation.Inviter.DisplayName,
        invitation.Inviter.Identifier ?? string.Empty,
        invitation.Goal,
        string.Equals(invitation.Summary, invitation.Goal, StringComparison.Ordinal) ? null : invitation.Summary,
        invitation.Inviter.AvatarUrl?.AbsoluteUri,
        invitation.TaskRecoveryError);

    private async Task<RuntimeActionResult> DecideAsync(IncomingInvitation incoming, Func<ValueTask<InvitationDecisionResult>> decide)
    {
        InvitationDecisionResult result;
        try
        {
            result = await decide().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return RuntimeActionResult.Failure(exception.Message);
        }

        // InvitationClosed is nullable; only an explicit true counts as closed.
        if (result.InvitationClosed == true)
        {
            ClearInvitation(incoming.EventId);
            return new RuntimeActionResult(false, "This request is no longer available.", IsStale: true);
        }

        // A launch error keeps the invitation cached with that error for RetryAcceptedTaskAsync,
        // and the decision itself still counts as succeeded.
        if (result.LaunchError is { } launchError)
        {
            lock (_invitations)
            {
                _invitations[incoming.EventId] = incoming with { TaskRecoveryError = launchError };
            }

            return new RuntimeActionResult(true, launchError, AcceptedTaskNeedsRetry: true);
        }

        // Any other outcome closes the invitation.
        ClearInvitation(incoming.EventId);
        return RuntimeActionResult.Success();
    }

    private async Task<RuntimeActionResult> RunAsync(IGatewayCommand command, CancellationToken cancellationToken, bool requireReady = false)
    {
        try
        {
            // Exception messages become failure results; cancellation still throws to the caller.
            Apply(await _gateway.ExecuteAsync(command, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return RuntimeActionResult.Failure(exception.Message);
        }

        // With requireReady, a command that ran but left the gateway not ready is reported as a
        // failure.
        return !requireReady || CurrentGateway.IsReady
            ? RuntimeActionResult.Success()
            : RuntimeActionResult.Failure(CurrentGateway.AttentionMessage ?? "Knock has not finished setting up yet.");
    }

    private async Task FollowSnapshotsAsync(CancellationToken cancellationToken)
    {
        await foreach (var snapshot in _gateway.ObserveSnapshotsAsync(cancellationToken).ConfigureAwait(false))
        {
            Apply(snapshot);
        }
    }

    private async Task FollowInvitationsAsync(CancellationToken cancellationToken)
    {
        await foreach (var invitation in _gateway.ObserveInvitationsAsync(cancellationToken).ConfigureAwait(false))
        {
            var presented = Present(invitation);
            // The cache and the current invitation change together under the lock, and the event
            // is raised outside it. A newer invitation replaces the current one.
            lock (_invitations)
            {
                _invitations[invitation.EventId] = invitation;
                CurrentInvitation = presented;
            }

            InvitationReceived?.Invoke(this, new InvitationReceivedEventArgs(presented));
        }
    }

    private void Apply(GatewaySnapshot snapshot)
    {
        // Keeps the raw snapshot for Diagnostics alongside its presentation.
        _snapshot = snapshot;
        CurrentGateway = Present(snapshot, _appVersion);
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
    }

    private IncomingInvitation? Find(AppInvitation invitation)
    {
        lock (_invitations)
        {
            return _invitations.GetValueOrDefault(invitation.Id);
        }
    }

    /// <summary>
    /// Null clears every cached invitation, an id only that one. The current invitation is cleared
    /// only when it matches.
    /// </summary>
    private void ClearInvitation(string? eventId)
    {
        AppInvitation? cleared;
        lock (_invitations)
        {
            if (eventId is null)
            {
                _invitations.Clear();
            }
            else
            {
                _invitations.Remove(eventId);
            }

            cleared = CurrentInvitation;
            if (cleared is null || (eventId is not null && cleared.Id != eventId))
            {
                return;
            }

            CurrentInvitation = null;
        }

        // Raised outside the lock with the cleared invitation, while CurrentInvitation already
        // reads null.
        InvitationReceived?.Invoke(this, new InvitationReceivedEventArgs(cleared));
    }

    private string Diagnostics()
    {
        var gateway = CurrentGateway;
        // Each is read once, so a concurrent Apply cannot change them partway through the report.
        var snapshot = _snapshot;
        var text = new StringBuilder()
            .AppendLine($"Knock for Windows {gateway.AppVersion} ({gateway.GatewayVersion})")
            .AppendLine($"Setup: {gateway.SetupStage}{(gateway.AttentionMessage is null ? string.Empty : " - " + gateway.AttentionMessage)}")
            .AppendLine($"Codex detected: {gateway.CodexDetected}; ChatGPT connected: {gateway.ChatGptAccountDetected}")
            .AppendLine($"Local gateway: {gateway.LoopbackGatewayReady}; plugin: {gateway.PluginInstalled}; Knock cloud: {gateway.KnockCloudReachable}")
            .AppendLine($"Launch at login: {gateway.LaunchAtLogin}");
        // Settings, connection and contract lines appear only once a snapshot exists.
        if (snapshot is not null)
        {
            text.AppendLine($"API: {snapshot.Settings.ApiUrl}; device: {snapshot.Settings.DeviceId ?? "none"}; insecure storage: {snapshot.Settings.InsecureStorage}")
                .AppendLine($"Connection: {snapshot.Connection.Mode}, connected {snapshot.Connection.Connected}, cursor {snapshot.Connection.Cursor}, last sync {snapshot.Connection.LastSyncedAt:O}")
                .AppendLine($"Realtime contract: {snapshot.Runtime.RealtimeContract.Status}");
        }

        return text.ToString();
    }
}
