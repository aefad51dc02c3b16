/*
 * Runs the device side of Knock. App commands arrive one at a time through ExecuteAsync, while
 * invitation decisions, snoozes and activation links run outside that gate. Bootstrap loads the
 * persisted state and stored token, checks Codex, confirms the device with the API, brings up the
 * MCP gateway and seeds pending invitations from every listed room. It then starts the polling
 * pump and the accepted-task recovery loop. The pump reports back through ConsumeAsync,
 * PersistCursorAsync and ReportConnection. Every persisted change goes through UpdateStateAsync,
 * and Publish turns the current fields into a snapshot for observers.
 */
using Knock.Windows.Contracts;
using Knock.Windows.Core;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Invitations;
using Knock.Windows.Infrastructure.Transport;

namespace Knock.Windows.Infrastructure.Runtime;

/// <summary>
/// The unit handed to the settings store: public settings plus any join details parsed from an
/// activation link.
/// </summary>
public sealed record PersistedGatewayState(
    PublicSettings Settings,
    JoinPrefill? JoinPrefill = null);

public sealed record NativeGatewayRuntimeOptions(
    Uri DefaultApiUrl,
    string DeviceName,
    string AppVersion,
    string? PublicKey = null,
    bool NotificationsEnabledByDefault = true,
    bool InsecureStorage = false,
    TimeSpan? AcceptedTaskRetryInterval = null)
{
    /// <summary>
    /// Falls back to 30 seconds when no interval is given.
    /// </summary>
    public TimeSpan EffectiveAcceptedTaskRetryInterval =>
        AcceptedTaskRetryInterval ?? TimeSpan.FromSeconds(30);

    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(DefaultApiUrl);
        if (!DefaultApiUrl.IsAbsoluteUri || DefaultApiUrl.Scheme is not ("https" or "http"))
            throw new ArgumentException("DefaultApiUrl must be an absolute HTTP(S) URL.", nameof(DefaultApiUrl));
        ArgumentException.ThrowIfNullOrWhiteSpace(DeviceName);
        ArgumentException.ThrowIfNullOrWhiteSpace(AppVersion);
        // The allowed range is greater than zero and at most 30 minutes: 30 minutes passes, while
        // 31 minutes or TimeSpan.Zero throws.
        if (EffectiveAcceptedTaskRetryInterval <= TimeSpan.Zero ||
            EffectiveAcceptedTaskRetryInterval > TimeSpan.FromMinutes(30))
            throw new ArgumentOutOfRangeException(
                nameof(AcceptedTaskRetryInterval),
                "Accepted task retries must be greater than zero and no more than 30 minutes.");
    }
}

/// <summary>
/// Built only by Connection(), and only when a non-empty token and a device id both exist.
/// </summary>
public sealed record McpRuntimeConnection(
    Uri ApiUrl,
    string AccessToken,
    string DeviceId);

public sealed record McpRuntimeState(
    bool McpReady,
    bool PluginReady,
    string? McpError = null,
    string? PluginError = null);

/// <summary>
/// The program's gateway: device registration and credentials, the Codex bridge, the local MCP gateway, the polled
/// event stream, pending invitations and the human's decisions, published as snapshots.
/// </summary>
public sealed class NativeGatewayRuntime : IGatewayRuntime, IAsyncDisposable
{
    private readonly NativeGatewayRuntimeOptions _options;
    private readonly IKnockApiClientFactory _apiFactory;
    private readonly IGatewaySettingsStore _settingsStore;
    private readonly IGatewayCredentialStore _credentialStore;
    private readonly ICodexRuntime _codex;
    private readonly IMcpRuntime _mcp;
    private readonly ILaunchAtLoginRuntime _launchAtLogin;
    private readonly IJoinActivationRuntime _joinActivation;
    private readonly IProfileImageRuntime _profileImage;
    private readonly IAcceptedTaskOutbox _outbox;
    private readonly IRealtimeWakeup _wakeup;
    private readonly PollingEventPumpOptions _pumpOptions;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Serializes ExecuteAsync so two commands never interleave their field writes; RespondAsync,
    /// SnoozeAsync and HandleActivationUriAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    /// <summary>
    /// Keeps saves in the order their changes were applied, because the store write happens outside
    /// _stateGate.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Guards swapping _state and reading it together with the other fields when a snapshot is
    /// built.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Invitations awaiting a decision, keyed by event id, so re-adding the same event replaces the
    /// old entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IncomingInvitation> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of snoozed event ids; the byte value carries no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _snoozed = new(StringComparer.Ordinal);
    /// <summary>
    /// Each hub is given a producer of its current value: Snapshot here and CurrentInvitation
    /// below, which yields null when nothing unsnoozed is pending.
    /// </summary>
    private readonly BroadcastHub<GatewaySnapshot> _snapshots;
    private readonly BroadcastHub<IncomingInvitation?> _invitations;
    /// <summary>
    /// Replaced whole under _stateGate, never changed in place.
    /// </summary>
    private PersistedGatewayState _state;
    private string? _accessToken;
    private BridgeStatus _bridge = new(false, false, Detail: "Checking Codex.");
    private ConnectionState _connection = ConnectionState.Offline();
    private GatewayRuntimeStatus _runtime = GatewayRuntimeStatus.Starting;
    private IKnockApiClient? _api;
    private InvitationDecisionCoordinator? _coordinator;
    private PollingEventPump? _pump;
    /// <summary>
    /// Present only while a recovery loop runs; StopBackgroundAsync takes it and cancels the loop.
    /// </summary>
    private CancellationTokenSource? _recovery;
    private Task _recoveryLoop = Task.CompletedTask;

    public NativeGatewayRuntime(
        NativeGatewayRuntimeOptions options,
        IKnockApiClientFactory apiFactory,
        IGatewaySettingsStore settingsStore,
        IGatewayCredentialStore credentialStore,
        ICodexRuntime codex,
        IMcpRuntime mcp,
        ILaunchAtLoginRuntime launchAtLogin,
        IJoinActivationRuntime joinActivation,
        IProfileImageRuntime profileImage,
        IAcceptedTaskOutbox outbox,
        IRealtimeWakeup wakeup,
        PollingEventPumpOptions? pumpOptions = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Options and pump options are validated before any field is set, so a bad configuration
        // fails construction.
        options.Validate();
        _options = options;
        _apiFactory = apiFactory ?? throw new ArgumentNullException(nameof(apiFactory));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _codex = codex ?? throw new ArgumentNullException(nameof(codex));
        _mcp = mcp ?? throw new ArgumentNullException(nameof(mcp));
        _launchAtLogin = launchAtLogin ?? throw new ArgumentNullException(nameof(launchAtLogin));
        _joinActivation = joinActivation ?? throw new ArgumentNullException(nameof(joinActivation));
        _profileImage = profileImage ?? throw new ArgumentNullException(nameof(profileImage));
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        _wakeup = wakeup ?? throw new ArgumentNullException(nameof(wakeup));
        _pumpOptions = pumpOptions ?? new PollingEventPumpOptions();
        _pumpOptions.Validate();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The default state stands until BootstrapAsync loads the saved one.
        _state = DefaultState();
        // The hubs are created last because their producers read _state and the options.
        _snapshots = new BroadcastHub<GatewaySnapshot>(Snapshot);
        _invitations = new BroadcastHub<IncomingInvitation?>(CurrentInvitation);
    }

    private PublicSettings Settings => _state.Settings;

    /// <summary>
    /// Null until a device is registered or confirmed, which turns off invitation matching in
    /// ConsumeAsync.
    /// </summary>
    private string? LocalUserId => Settings.User?.Id;

    public IAsyncEnumerable<GatewaySnapshot> ObserveSnapshotsAsync(CancellationToken cancellationToken = default) =>
        _snapshots.ObserveAsync(cancellationToken);

    /// <summary>
    /// Drops the null values the hub carries, so observers only see real invitations.
    /// </summary>
    public async IAsyncEnumerable<IncomingInvitation> ObserveInvitationsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var invitation in _invitations.ObserveAsync(cancellationToken).ConfigureAwait(false))
        {
            if (invitation is not null)
            {
                yield return invitation;
            }
        }
    }

    public async ValueTask<GatewaySnapshot> ExecuteAsync(IGatewayCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            switch (command)
            {
                case BootstrapCommand:
                    await BootstrapAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case RefreshCommand:
                    // Refresh re-checks Codex each time but only re-ensures the MCP gateway when
                    // credentials and a device id exist.
                    _bridge = await InspectCodexAsync(cancellationToken).ConfigureAwait(false);
                    if (Connection() is { } connection)
                    {
                        _runtime = await EnsureGatewayAsync(connection, cancellationToken).ConfigureAwait(false);
                    }

                    break;
                case SignInCommand:
                    await SignInAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case DisconnectDeviceCommand:
                    await DisconnectAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case ResetConfigurationCommand:
                    // Disconnecting first lets the device be revoked with the stored credentials
                    // before the stores are cleared.
                    await DisconnectAsync(cancellationToken).ConfigureAwait(false);
                    await _settingsStore.ClearAsync(cancellationToken).ConfigureAwait(false);
                    await _credentialStore.ClearAsync(cancellationToken).ConfigureAwait(false);
                    // The in-memory state goes back to defaults without a save, since the settings
                    // store was just cleared.
                    lock (_stateGate)
                    {
                        _state = DefaultState();
                    }

                    break;
                case SetLaunchAtLoginCommand launch:
                    // Stores what the platform reports back, which may differ from the requested
                    // value.
                    var enabled = await _launchAtLogin.SetEnabledAsync(launch.Enabled, cancellationToken).ConfigureAwait(false);
                    await UpdateSettingsAsync(settings => settings with { LaunchAtLogin = enabled }, cancellationToken).ConfigureAwait(false);
                    break;
                case UpdateUsernameCommand username:
                    ArgumentException.ThrowIfNullOrWhiteSpace(username.Username);
                    // Requires a live API client; before a successful bootstrap this throws
                    // InvalidOperationException.
                    var updated = await RequireApi().UpdateCurrentUserAsync(new UpdateCurrentUserRequest(username.Username.Trim()), cancellationToken).ConfigureAwait(false);
                    await UpdateSettingsAsync(settings => settings with { User = updated.User }, cancellationToken).ConfigureAwait(false);
                    break;
                case UploadAvatarCommand upload:
                    var uploaded = await _profileImage.UploadAsync(RequireApi(), upload.Content, upload.ContentType, cancellationToken).ConfigureAwait(false);
                    await UpdateSettingsAsync(settings => settings with { User = uploaded }, cancellationToken).ConfigureAwait(false);
                    break;
                case ResetAvatarCommand:
                    var reset = await _profileImage.ResetAsync(RequireApi(), cancellationToken).ConfigureAwait(false);
                    await UpdateSettingsAsync(settings => settings with { User = reset }, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    throw new NotSupportedException($"Unknown gateway command {command.GetType().Name}.");
            }

            // Every handled command publishes one snapshot and returns that same snapshot to the
            // caller.
            return Publish();
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public async ValueTask<InvitationDecisionResult> RespondAsync(
        IncomingInvitation invitation,
        InvitationDecisionInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        // If the coordinator throws, the invitation stays pending and can be shown again.
        var result = await RequireCoordinator().RespondAsync(invitation, input, cancellationToken).ConfigureAwait(false);
        Forget(invitation);
        return result;
    }

    public async ValueTask<InvitationDecisionResult> RetryTaskAsync(
        IncomingInvitation invitation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        var result = await RequireCoordinator().RetryTaskAsync(invitation, cancellationToken).ConfigureAwait(false);
        // A failed task launch keeps the invitation pending; only a clean launch removes it.
        if (result.LaunchError is null)
        {
            Forget(invitation);
        }

        return result;
    }

    public ValueTask ResolveAsync(IncomingInvitation invitation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        // Only local: the invitation is dropped from pending and snoozed without any API call.
        Forget(invitation);
        return ValueTask.CompletedTask;
    }

    public ValueTask SnoozeAsync(IncomingInvitation invitation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        // A snoozed id is skipped by CurrentInvitation and not republished by AddPending until
        // Forget, a bootstrap or a forgotten device clears it.
        _snoozed[invitation.EventId] = 0;
        return ValueTask.CompletedTask;
    }

    public async ValueTask<bool> HandleActivationUriAsync(Uri activationUri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(activationUri);
        // A null result means the URI is not a join link, and nothing is saved or published.
        var prefill = await _joinActivation.ParseJoinAsync(activationUri, cancellationToken).ConfigureAwait(false);
        if (prefill is null)
        {
            return false;
        }

        await UpdateStateAsync(state => state with { JoinPrefill = prefill }, cancellationToken).ConfigureAwait(false);
        Publish();
        return true;
    }

    public async ValueTask ShutdownAsync(CancellationToken cancellationToken = default)
    {
        // Background work stops first so the pump and recovery loop no longer call into MCP or
        // Codex while they shut down.
        await StopBackgroundAsync().ConfigureAwait(false);
        await _mcp.StopAsync(cancellationToken).ConfigureAwait(false);
        await _codex.ShutdownAsync(cancellationToken).ConfigureAwait(false);
        // Completing the hubs ends every observer's stream.
        _snapshots.Complete();
        _invitations.Complete();
    }

    public async ValueTask DisposeAsync() => await ShutdownAsync().ConfigureAwait(false);

    /// <summary>
    /// Called by the bootstrap command and again after sign-in, so it must be able to restart
    /// everything from the stored state.
    /// </summary>
    private async Task BootstrapAsync(CancellationToken cancellationToken)
    {
        // Stopping the old pump and recovery loop first keeps a repeated bootstrap from running
        // two of each.
        await StopBackgroundAsync().ConfigureAwait(false);
        _snoozed.Clear();
        var loaded = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        lock (_stateGate)
        {
            _state = loaded ?? DefaultState();
        }

        _accessToken = await _credentialStore.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Any failure here other than cancellation leaves the saved LaunchAtLogin value as it was.
        try
        {
            var launchAtLogin = await _launchAtLogin.GetEnabledAsync(cancellationToken).ConfigureAwait(false);
            await UpdateSettingsAsync(settings => settings with { LaunchAtLogin = launchAtLogin }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The stored preference stands when the platform cannot say.
        }

        _bridge = await InspectCodexAsync(cancellationToken).ConfigureAwait(false);
        // Without a token and device id the gateway stays offline and keeps the last cursor.
        if (Connection() is not { } connection)
        {
            _connection = ConnectionState.Offline(Settings.LastCursor);
            _runtime = GatewayRuntimeStatus.Starting;
            return;
        }

        var api = _apiFactory.Create(connection.ApiUrl, connection.AccessToken, connection.DeviceId);
        CurrentDeviceResponse current;
        try
        {
            current = await api.GetCurrentDeviceAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (KnockApiException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            await ForgetDeviceAsync(cancellationToken).ConfigureAwait(false);
            _connection = ConnectionState.Offline(0, "This device was disconnected from Knock. Join again from an invitation link.");
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _connection = ConnectionState.Offline(Settings.LastCursor, exception.Message);
            return;
        }

        // The server's user and device replace the saved copies before the gateway starts.
        await UpdateSettingsAsync(settings => settings with { User = current.User, Device = current.Device, DeviceId = current.Device.Id }, cancellationToken)
            .ConfigureAwait(false);
        _api = api;
        _connection = new ConnectionState(ConnectionMode.Polling, true, Settings.LastCursor, LastSyncedAt: _timeProvider.GetUtcNow());
        _runtime = await EnsureGatewayAsync(connection, cancellationToken).ConfigureAwait(false);
        // The coordinator is tied to this API client and user id; ForgetDeviceAsync drops it.
        _coordinator = new InvitationDecisionCoordinator(api, _codex, _outbox, current.User.Id, _timeProvider);
        try
        {
            // A failure while listing rooms is shown as a connection error, and the pump still
            // starts.
            foreach (var room in await api.ListRoomsAsync(cancellationToken).ConfigureAwait(false))
            {
                await AddPendingAsync(api, room.Id, current.User.Id, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _connection = _connection with { Error = exception.Message };
        }

        // The pump resumes from the saved cursor and calls back into this class for events, cursor
        // saves and connection reports.
        _pump = new PollingEventPump(api, Settings.LastCursor, ConsumeAsync, PersistCursorAsync, ReportConnection, _pumpOptions, _wakeup, _timeProvider);
        _pump.Start();
        // Locals are captured so the recovery task keeps this coordinator and token even if the
        // fields change later.
        var coordinator = _coordinator;
        var recovery = _recovery = new CancellationTokenSource();
        _recoveryLoop = Task.Run(() => RecoverAcceptedTasksAsync(coordinator, recovery.Token));
    }

    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        // Sign-in stops here unless Codex reports it is connected.
        _bridge = await _codex.SignInAsync(cancellationToken).ConfigureAwait(false);
        if (!_bridge.Connected)
        {
            return;
        }

        // Registration runs only when no connection exists and the join prefill has both an
        // identifier and an invite code.
        if (Connection() is null && _state.JoinPrefill is { Identifier: { } identifier, InviteCode: { } inviteCode })
        {
            // The client is created without an access token because the device has none yet.
            var api = _apiFactory.Create(new Uri(Settings.ApiUrl), null!);
            RegisterDeviceResponse registered;
            try
            {
                // A missing public key is sent as an empty string.
                registered = await api.RegisterDeviceAsync(
                    new RegisterDeviceRequest(identifier, identifier, _options.DeviceName, DevicePlatform.Windows, _options.AppVersion, _options.PublicKey ?? string.Empty, inviteCode),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (KnockApiException exception)
            {
                _connection = ConnectionState.Offline(Settings.LastCursor, "This device could not join Knock: " + exception.Message);
                return;
            }

            // The token is stored before the device id is saved, so the saved settings never name
            // a device whose token was not kept.
            await _credentialStore.WriteAsync(registered.AccessToken, cancellationToken).ConfigureAwait(false);
            // The used prefill is cleared and the cursor starts at 0 for the new device.
            await UpdateStateAsync(
                state => state with
                {
                    JoinPrefill = null,
                    Settings = state.Settings with { DeviceId = registered.Device.Id, User = registered.User, Device = registered.Device, LastCursor = 0 },
                },
                cancellationToken).ConfigureAwait(false);
        }

        // Also runs when the device was already registered, so signing in again rebuilds the
        // connection.
        if (Settings.DeviceId is not null)
        {
            await BootstrapAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await StopBackgroundAsync().ConfigureAwait(false);
        string? error = null;
        if (Connection() is { } connection)
        {
            try
            {
                await _apiFactory.Create(connection.ApiUrl, connection.AccessToken, connection.DeviceId)
                    .RevokeCurrentDeviceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (KnockApiException exception) when (exception.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            {
                error = "Knock could not revoke this device: " + exception.Message;
            }
        }

        await _mcp.StopAsync(cancellationToken).ConfigureAwait(false);
        await ForgetDeviceAsync(cancellationToken).ConfigureAwait(false);
        // The cursor resets to 0 so a later device starts reading from the beginning.
        _connection = ConnectionState.Offline(0, error);
        _runtime = GatewayRuntimeStatus.Starting;
    }

    /// <summary>
    /// Drops everything tied to the device in memory, then clears the token and the device fields
    /// from storage.
    /// </summary>
    private async Task ForgetDeviceAsync(CancellationToken cancellationToken)
    {
        _accessToken = null;
        _api = null;
        _coordinator = null;
        _pending.Clear();
        _snoozed.Clear();
        await _credentialStore.ClearAsync(cancellationToken).ConfigureAwait(false);
        await UpdateSettingsAsync(settings => settings with { DeviceId = null, User = null, Device = null, LastCursor = 0 }, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task StopBackgroundAsync()
    {
        // Interlocked.Exchange makes sure each pump and token source is disposed only once, even
        // when shutdown and a bootstrap both stop background work.
        var pump = Interlocked.Exchange(ref _pump, null);
        if (pump is not null)
        {
            await pump.DisposeAsync().ConfigureAwait(false);
        }

        var recovery = Interlocked.Exchange(ref _recovery, null);
        if (recovery is not null)
        {
            // Cancelling ends the timer wait with OperationCanceledException, which is swallowed
            // here before the source is disposed.
            recovery.Cancel();
            try
            {
                await _recoveryLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            recovery.Dispose();
        }
    }

    /// <summary>
    /// The first retry happens one interval after bootstrap, for example 30 seconds with the
    /// default, and then once per interval until cancelled.
    /// </summary>
    private async Task RecoverAcceptedTasksAsync(InvitationDecisionCoordinator coordinator, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_options.EffectiveAcceptedTaskRetryInterval, _timeProvider);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await foreach (var recovered in coordinator.RetryPendingTasksAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (recovered.Result.LaunchError is { } error)
                    {
                        // Still failing: the invitation is re-added with the recovery error and
                        // republished unless snoozed.
                        AddPending(recovered.Invitation with { TaskRecoveryError = error });
                    }
                    else
                    {
                        // Launched: the invitation leaves pending and snoozed.
                        Forget(recovered.Invitation);
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The outbox keeps the accepted task; the next tick tries again.
            }
        }
    }

    private async ValueTask ConsumeAsync(IReadOnlyList<RoomEvent> events, CancellationToken cancellationToken)
    {
        // The client is read once so a concurrent forget does not swap it between the check and
        // the calls.
        var api = _api;
        if (api is not null && LocalUserId is { } userId)
        {
            // Only events addressed to the local user trigger a room fetch; each match rebuilds
            // the invitation from the room's current detail.
            foreach (var roomEvent in events.Where(roomEvent => InvitationMapper.EventMatchesRecipient(roomEvent, userId)))
            {
                await AddPendingAsync(api, roomEvent.RoomId, userId, cancellationToken).ConfigureAwait(false);
            }
        }

        // Events go to MCP only while the gateway last reported itself ready.
        if (_runtime.McpReady)
        {
            await _mcp.ConsumeRemoteEventsAsync(events, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask PersistCursorAsync(long cursor, CancellationToken cancellationToken)
    {
        // Each cursor the pump reports is saved right away, so a restart resumes from the last
        // saved cursor.
        await UpdateSettingsAsync(settings => settings with { LastCursor = cursor }, cancellationToken).ConfigureAwait(false);
    }

    private void ReportConnection(ConnectionState connection)
    {
        _connection = connection;
        // Every pump status change publishes a fresh snapshot.
        Publish();
    }

    private async Task AddPendingAsync(IKnockApiClient api, string roomId, string userId, CancellationToken cancellationToken)
    {
        var detail = await api.GetRoomAsync(roomId, cancellationToken).ConfigureAwait(false);
        // A room with no invitation for this user yields null and adds nothing.
        if (InvitationMapper.FromRoom(detail, userId) is { } invitation)
        {
            AddPending(invitation);
        }
    }

    private void AddPending(IncomingInvitation invitation)
    {
        // The entry is stored even when snoozed, so it shows again once the snooze clears.
        _pending[invitation.EventId] = invitation;
        if (!_snoozed.ContainsKey(invitation.EventId))
        {
            _invitations.Publish(invitation);
        }
    }

    private void Forget(IncomingInvitation invitation)
    {
        // Both removals are no-ops when the id is absent.
        _pending.TryRemove(invitation.EventId, out _);
        _snoozed.TryRemove(invitation.EventId, out _);
    }

    /// <summary>
    /// Picks the lowest unsnoozed event id by ordinal order; with ids "b2" and "a9" pending, "a9"
    /// is current.
    /// </summary>
    private IncomingInvitation? CurrentInvitation() =>
        _pending.Values.Where(invitation => !_snoozed.ContainsKey(invitation.EventId)).OrderBy(invitation => invitation.EventId, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>
    /// Never throws except on cancellation; failures become a disconnected status with the message.
    /// </summary>
    private async ValueTask<BridgeStatus> InspectCodexAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _codex.InspectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new BridgeStatus(false, false, Detail: "Codex could not be inspected: " + exception.Message);
        }
    }

    private async ValueTask<GatewayRuntimeStatus> EnsureGatewayAsync(McpRuntimeConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            var state = await _mcp.EnsureReadyAsync(connection, cancellationToken).ConfigureAwait(false);
            // The contract report is always KnownV1Mismatch; only the MCP and plugin fields come
            // from the runtime.
            return new GatewayRuntimeStatus(state.McpReady, state.PluginReady, RealtimeContractReport.KnownV1Mismatch, state.McpError, state.PluginError);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A startup failure becomes a not-ready status instead of failing the command.
            return new GatewayRuntimeStatus(false, false, RealtimeContractReport.KnownV1Mismatch, "The local MCP gateway could not start: " + exception.Message);
        }
    }

    /// <summary>
    /// An empty token counts as missing, so a cleared credential gives null.
    /// </summary>
    private McpRuntimeConnection? Connection() =>
        _accessToken is { Length: > 0 } token && Settings.DeviceId is { } deviceId
            ? new McpRuntimeConnection(new Uri(Settings.ApiUrl), token, deviceId)
            : null;

    private IKnockApiClient RequireApi() =>
        _api ?? throw new InvalidOperationException("Knock is not connected on this device.");

    private InvitationDecisionCoordinator RequireCoordinator() =>
        _coordinator ?? throw new InvalidOperationException("Knock is not connected on this device.");

    /// <summary>
    /// Default settings: the configured API URL, LaunchAtLogin off, the configured notification and
    /// storage flags, and cursor 0.
    /// </summary>
    private PersistedGatewayState DefaultState() =>
        new(new PublicSettings(_options.DefaultApiUrl.AbsoluteUri, false, _options.NotificationsEnabledByDefault, 0, _options.InsecureStorage));

    private ValueTask UpdateSettingsAsync(Func<PublicSettings, PublicSettings> change, CancellationToken cancellationToken) =>
        UpdateStateAsync(state => state with { Settings = change(state.Settings) }, cancellationToken);

    /// <summary>
    /// The change runs under the state lock so snapshots never see a half-applied state; the save
    /// then happens outside the lock but inside the save gate.
    /// </summary>
    private async ValueTask UpdateStateAsync(Func<PersistedGatewayState, PersistedGatewayState> change, CancellationToken cancellationToken)
    {
        await _saveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PersistedGatewayState state;
            lock (_stateGate)
            {
                state = _state = change(_state);
            }

            // If the save fails, the in-memory state has already changed and the exception reaches
            // the caller.
            await _settingsStore.SaveAsync(state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private GatewaySnapshot Snapshot()
    {
        lock (_stateGate)
        {
            // Built under the lock so the settings, join prefill and connected flag come from the
            // same state.
            return new GatewaySnapshot(Connection() is not null, Settings, _connection, _bridge, _runtime, _state.JoinPrefill);
        }
    }

    private GatewaySnapshot Publish()
    {
        // The returned snapshot is the same one sent to observers.
        var snapshot = Snapshot();
        _snapshots.Publish(snapshot);
        return snapshot;
    }
}
