using System.Collections.Concurrent;
using Knock.Stubs.KnockCloud;
using Knock.Windows.Contracts;
using Knock.Windows.Core;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Invitations;
using Knock.Windows.Infrastructure.Runtime;
using Knock.Windows.Infrastructure.Transport;
using Knock.Windows.Platform.Activation;

namespace Knock.Windows.Tests;

public sealed class GatewayRuntimeTests : IAsyncLifetime
{
    private sealed class Codex : ICodexRuntime
    {
        public bool SignedIn { get; set; }
        public Exception? LaunchFailure { get; set; }
        public ConcurrentQueue<InvitationTaskLaunchRequest> Launches { get; } = new();

        public ValueTask<BridgeStatus> InspectAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(new BridgeStatus(true, SignedIn, !SignedIn));

        public ValueTask<BridgeStatus> SignInAsync(CancellationToken cancellationToken = default)
        {
            SignedIn = true;
            return InspectAsync(cancellationToken);
        }

        public ValueTask ShutdownAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask<InvitationTask> LaunchInvitationTaskAsync(InvitationTaskLaunchRequest request, CancellationToken cancellationToken = default)
        {
            Launches.Enqueue(request);
            return LaunchFailure is { } failure ? ValueTask.FromException<InvitationTask>(failure) : ValueTask.FromResult(new InvitationTask("thread-" + Launches.Count, request.Name));
        }
    }

    private sealed class Mcp : IMcpRuntime
    {
        public McpRuntimeConnection? Connection { get; private set; }
        public ConcurrentQueue<RoomEvent> Consumed { get; } = new();

        public ValueTask<McpRuntimeState> EnsureReadyAsync(McpRuntimeConnection connection, CancellationToken cancellationToken = default)
        {
            Connection = connection;
            return ValueTask.FromResult(new McpRuntimeState(true, true));
        }

        public ValueTask ConsumeRemoteEventsAsync(IReadOnlyList<RoomEvent> events, CancellationToken cancellationToken = default)
        {
            foreach (var roomEvent in events) Consumed.Enqueue(roomEvent);
            return ValueTask.CompletedTask;
        }

        public ValueTask StopAsync(CancellationToken cancellationToken = default)
        {
            Connection = null;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class Stores : IGatewaySettingsStore, IGatewayCredentialStore, ILaunchAtLoginRuntime, IJoinActivationRuntime, IProfileImageRuntime
    {
        public PersistedGatewayState? State { get; private set; }
        public string? Token { get; private set; }
        public bool LaunchAtLogin { get; private set; }

        ValueTask<PersistedGatewayState> IGatewaySettingsStore.LoadAsync(CancellationToken cancellationToken) => ValueTask.FromResult(State!);
        ValueTask IGatewaySettingsStore.SaveAsync(PersistedGatewayState state, CancellationToken cancellationToken) { State = state; return default; }
        ValueTask IGatewaySettingsStore.ClearAsync(CancellationToken cancellationToken) { State = null; return default; }
        ValueTask<string?> IGatewayCredentialStore.ReadAsync(CancellationToken cancellationToken) => ValueTask.FromResult(Token);
        ValueTask IGatewayCredentialStore.WriteAsync(string credential, CancellationToken cancellationToken) { Token = credential; return default; }
        ValueTask IGatewayCredentialStore.ClearAsync(CancellationToken cancellationToken) { Token = null; return default; }
        ValueTask<bool> ILaunchAtLoginRuntime.GetEnabledAsync(CancellationToken cancellationToken) => ValueTask.FromResult(LaunchAtLogin);
        ValueTask<bool> ILaunchAtLoginRuntime.SetEnabledAsync(bool enabled, CancellationToken cancellationToken) => ValueTask.FromResult(LaunchAtLogin = enabled);

        ValueTask<JoinPrefill?> IJoinActivationRuntime.ParseJoinAsync(Uri activationUri, CancellationToken cancellationToken) =>
            ValueTask.FromResult(ActivationUriParser.TryParseJoin(activationUri, new ActivationUriPolicy(allowDevelopmentCustomScheme: true), out var join)
                ? new JoinPrefill(join!.Identifier, join.InviteCode) : null);

        async ValueTask<KnockUser> IProfileImageRuntime.UploadAsync(IKnockApiClient api, ReadOnlyMemory<byte> content, string contentType, CancellationToken cancellationToken) =>
            (await api.UploadCurrentUserAvatarAsync(content, contentType, cancellationToken)).User;

        async ValueTask<KnockUser> IProfileImageRuntime.ResetAsync(IKnockApiClient api, CancellationToken cancellationToken) =>
            (await api.ResetCurrentUserAvatarAsync(cancellationToken)).User;
    }

    private readonly Codex _codex = new();
    private readonly Mcp _mcp = new();
    private readonly Stores _stores = new();
    private readonly InMemoryAcceptedTaskOutbox _outbox = new();
    private KnockCloudHost _cloud = null!;
    private NativeGatewayRuntime _runtime = null!;

    public async Task InitializeAsync()
    {
        _cloud = await KnockCloudHost.StartAsync();
        _runtime = new NativeGatewayRuntime(
            new NativeGatewayRuntimeOptions(_cloud.BaseUri, "Test PC", "1.0.0", AcceptedTaskRetryInterval: TimeSpan.FromMilliseconds(100)),
            new KnockApiClientFactory(new HttpClient()), _stores, _stores, _codex, _mcp, _stores, _stores, _stores, _outbox, new NoRealtimeWakeup(),
            new PollingEventPumpOptions(DefaultPollInterval: TimeSpan.FromMilliseconds(50)));
    }

    public async Task DisposeAsync()
    {
        await _runtime.DisposeAsync();
        await _cloud.DisposeAsync();
    }

    private async Task<CreatedRoom> JoinAsync()
    {
        var room = await _cloud.InviteAsync("ada@example.com", "Review the release plan");
        await _runtime.ExecuteAsync(new BootstrapCommand());
        Assert.True(await _runtime.HandleActivationUriAsync(new Uri(room.JoinLink)));
        Assert.False(await _runtime.HandleActivationUriAsync(new Uri("https://elsewhere.example/join?identifier=a&invite=ABCD")));
        var snapshot = await _runtime.ExecuteAsync(new SignInCommand());
        Assert.True(snapshot.IsRunning, snapshot.ToString());
        return room;
    }

    private async Task<IncomingInvitation> NextInvitationAsync(string roomId)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await foreach (var invitation in _runtime.ObserveInvitationsAsync(timeout.Token))
        {
            if (invitation.RoomId == roomId) return invitation;
        }

        throw new TimeoutException();
    }

    [Fact]
    public async Task JoinLinkThenSignInRegistersTheDeviceAndFindsThePendingInvitation()
    {
        var room = await JoinAsync();

        var snapshot = await _runtime.ObserveSnapshotsAsync().FirstAsync();
        Assert.Equal("ada@example.com", snapshot.Settings.User!.Identifier);
        Assert.Null(snapshot.JoinPrefill);
        Assert.NotNull(_stores.Token);
        Assert.Equal(snapshot.Settings.DeviceId, _mcp.Connection!.DeviceId);
        Assert.Equal(room.Invitation.Id, (await NextInvitationAsync(room.RoomId)).EventId);
    }

    [Fact]
    public async Task ARemoteInvitationBecomesPendingAndReachesTheGateway()
    {
        await JoinAsync();
        var second = await _cloud.InviteAsync("ada@example.com", "Draft the migration guide");

        var invitation = await NextInvitationAsync(second.RoomId);
        Assert.Equal("Draft the migration guide", invitation.Goal);
        await Eventually.WaitAsync(() => Task.FromResult(_mcp.Consumed.Any(e => e.Id == second.Invitation.Id)), done => done);
        await Eventually.WaitAsync(() => Task.FromResult(_stores.State!.Settings.LastCursor), cursor => cursor >= second.Invitation.GlobalCursor);
    }

    [Fact]
    public async Task AcceptAndDeclineReachTheRoom()
    {
        var first = await JoinAsync();
        var second = await _cloud.InviteAsync("ada@example.com", "Second request");

        var accepted = await _runtime.RespondAsync(await NextInvitationAsync(first.RoomId), new InvitationDecisionInput(InvitationDecision.Accept, "On it"));
        var declined = await _runtime.RespondAsync(await NextInvitationAsync(second.RoomId), new InvitationDecisionInput(InvitationDecision.Decline, "Busy"));

        Assert.Equal("thread-1", accepted.Task!.ThreadId);
        Assert.Equal("participant.declined", declined.Event!.Type);
        Assert.All((await _cloud.RoomAsync(first.RoomId)).Participants.Where(p => p.Side == "guest"), p => Assert.Equal("joined", p.MembershipStatus));
        Assert.Equal("declined", (await _cloud.RoomAsync(second.RoomId)).Room.Status);
    }

    [Fact]
    public async Task AFailedLaunchIsRecoveredInTheBackground()
    {
        var room = await JoinAsync();
        _codex.LaunchFailure = new InvalidOperationException("Codex Desktop is closed.");
        var result = await _runtime.RespondAsync(await NextInvitationAsync(room.RoomId), new InvitationDecisionInput(InvitationDecision.Accept));
        Assert.Equal("Codex Desktop is closed.", result.LaunchError);

        var republished = await NextInvitationAsync(room.RoomId);
        Assert.Equal("Codex Desktop is closed.", republished.TaskRecoveryError);
        _codex.LaunchFailure = null;
        var recovered = await Eventually.WaitAsync(() => _outbox.GetAsync(room.Invitation.Id).AsTask(), item => item?.Task is not null);
        Assert.StartsWith("thread-", recovered!.Task!.ThreadId);
    }

    [Fact]
    public async Task SettingsChangeTheAccountThenDisconnectAndResetForgetTheDevice()
    {
        await JoinAsync();

        var renamed = await _runtime.ExecuteAsync(new UpdateUsernameCommand(" ada_l "));
        Assert.Equal("ada_l", renamed.Settings.User!.Username);
        var uploaded = await _runtime.ExecuteAsync(new UploadAvatarCommand(new byte[] { 1, 2, 3 }, "image/png"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await _cloud.Http.GetByteArrayAsync(uploaded.Settings.User!.AvatarUrl));
        var reset = await _runtime.ExecuteAsync(new ResetAvatarCommand());
        Assert.NotEqual(uploaded.Settings.User.AvatarUrl, reset.Settings.User!.AvatarUrl);
        Assert.True((await _runtime.ExecuteAsync(new SetLaunchAtLoginCommand(true))).Settings.LaunchAtLogin);

        var token = _stores.Token;
        var disconnected = await _runtime.ExecuteAsync(new DisconnectDeviceCommand());
        Assert.False(disconnected.Configured);
        Assert.Null(disconnected.Settings.User);
        Assert.Null(_stores.Token);
        Assert.Null(_mcp.Connection);
        var revoked = new KnockApiClient(new HttpClient(), _cloud.BaseUri, token);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<KnockApiException>(() => revoked.GetCurrentDeviceAsync().AsTask())).StatusCode);

        var afterReset = await _runtime.ExecuteAsync(new ResetConfigurationCommand());
        Assert.Null(_stores.State);
        Assert.False(afterReset.Settings.LaunchAtLogin);
    }
}
