using System.Collections.Concurrent;
using Knock.Stubs.KnockCloud;
using Knock.Windows.App.Composition;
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
    /// <summary>
    /// Fake Codex: SignInAsync flips SignedIn, LaunchFailure makes launches fail, and Launches
    /// records every launch request.
    /// </summary>
    private sealed class Codex : ICodexRuntime
    {
        public bool SignedIn { get; set; }
        public Exception? LaunchFailure { get; set; }
        public ConcurrentQueue<InvitationTaskLaunchRequest> Launches { get; } = new();

        /// <summary>
        /// Builds the status from a constant true, SignedIn, and its negation.
        /// </summary>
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
            // A request is queued before it can fail, so failed attempts count. After one failed
            // launch, the first success is named "thread-2".
            return LaunchFailure is { } failure ? ValueTask.FromException<InvitationTask>(failure) : ValueTask.FromResult(new InvitationTask("thread-" + Launches.Count, request.Name));
        }
    }

    private sealed class Mcp : IMcpRuntime
    {
        /// <summary>
        /// Fake MCP: reports ready with both flags true, ignores remote events and stops at once.
        /// </summary>
        public ValueTask<McpRuntimeState> EnsureReadyAsync(McpRuntimeConnection connection, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(new McpRuntimeState(true, true));

        public ValueTask ConsumeRemoteEventsAsync(IReadOnlyList<RoomEvent> events, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask StopAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    }

    /// <summary>
    /// One object serves as settings store, credential store, launch-at-login, join parsing and
    /// avatar runtime, and is passed for each of those constructor arguments.
    /// </summary>
    private sealed class Stores : IGatewaySettingsStore, IGatewayCredentialStore, ILaunchAtLoginRuntime, IJoinActivationRuntime, IProfileImageRuntime
    {
        public PersistedGatewayState? State { get; private set; }
        public string? Token { get; private set; }
        public bool LaunchAtLogin { get; private set; }

        /// <summary>
        /// Returns null until SaveAsync has stored a state.
        /// </summary>
        ValueTask<PersistedGatewayState> IGatewaySettingsStore.LoadAsync(CancellationToken cancellationToken) => ValueTask.FromResult(State!);
        ValueTask IGatewaySettingsStore.SaveAsync(PersistedGatewayState state, CancellationToken cancellationToken) { State = state; return default; }
        ValueTask IGatewaySettingsStore.ClearAsync(CancellationToken cancellationToken) { State = null; return default; }
        ValueTask<string?> IGatewayCredentialStore.ReadAsync(CancellationToken cancellationToken) => ValueTask.FromResult(Token);
        ValueTask IGatewayCredentialStore.WriteAsync(string credential, CancellationToken cancellationToken) { Token = credential; return default; }
        ValueTask IGatewayCredentialStore.ClearAsync(CancellationToken cancellationToken) { Token = null; return default; }
        ValueTask<bool> ILaunchAtLoginRuntime.GetEnabledAsync(CancellationToken cancellationToken) => ValueTask.FromResult(LaunchAtLogin);
        /// <summary>
        /// The assignment yields the new value, so the reported result is always the value just
        /// set.
        /// </summary>
        ValueTask<bool> ILaunchAtLoginRuntime.SetEnabledAsync(bool enabled, CancellationToken cancellationToken) => ValueTask.FromResult(LaunchAtLogin = enabled);

        /// <summary>
        /// Parses the link with the policy's default hosts plus the custom scheme; a refused link
        /// gives null instead of a prefill.
        /// </summary>
        ValueTask<JoinPrefill?> IJoinActivationRuntime.ParseJoinAsync(Uri activationUri, CancellationToken cancellationToken) =>
            ValueTask.FromResult(ActivationUriParser.TryParseJoin(activationUri, new ActivationUriPolicy(allowDevelopmentCustomScheme: true), out var join)
                ? new JoinPrefill(join!.Identifier, join.InviteCode) : null);

        /// <summary>
        /// Avatar upload and reset go straight to the API client, and only the returned user is
        /// kept.
        /// </summary>
        async ValueTask<KnockUser> IProfileImageRuntime.UploadAsync(IKnockApiClient api, ReadOnlyMemory<byte> content, string contentType, CancellationToken cancellationToken) =>
            (await api.UploadCurrentUserAvatarAsync(content, contentType, cancellationToken)).User;

        async ValueTask<KnockUser> IProfileImageRuntime.ResetAsync(IKnockApiClient api, CancellationToken cancellationToken) =>
            (await api.ResetCurrentUserAvatarAsync(cancellationToken)).User;
    }

    private readonly Codex _codex = new();
    private readonly Mcp _mcp = new();
    private readonly Stores _stores = new();
    /// <summary>
    /// Kept as a field so the test can read accepted-task records directly.
    /// </summary>
    private readonly InMemoryAcceptedTaskOutbox _outbox = new();
    private KnockCloudHost _cloud = null!;
    private NativeGatewayRuntime _runtime = null!;

    public async Task InitializeAsync()
    {
        _cloud = await KnockCloudHost.StartAsync();
        // The retry and poll intervals are shortened, and the same Stores instance fills the five
        // store and runtime slots.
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
        // A join link from a host the policy does not know must be refused.
        Assert.False(await _runtime.HandleActivationUriAsync(new Uri("https://elsewhere.example/join?identifier=a&invite=ABCD")));
        // The snapshot's text is the assertion message if the runtime is not running after
        // sign-in.
        var snapshot = await _runtime.ExecuteAsync(new SignInCommand());
        Assert.True(snapshot.IsRunning, snapshot.ToString());
        return room;
    }

    private async Task<IncomingInvitation> NextInvitationAsync(string roomId)
    {
        // Gives up after 15 seconds; invitations for other rooms are skipped, and if the stream
        // ends without a match the method throws TimeoutException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await foreach (var invitation in _runtime.ObserveInvitationsAsync(timeout.Token))
        {
            if (invitation.RoomId == roomId) return invitation;
        }

        throw new TimeoutException();
    }

    [Fact]
    public async Task AFailedLaunchIsRecoveredInTheBackground()
    {
        var room = await JoinAsync();
        // What the Codex Desktop client throws when Codex Desktop is not running to open the task.
        _codex.LaunchFailure = new CodexDesktopIpcException("Codex Desktop did not open task thread-1 in time.", "owner-timeout");
        // Accepting still returns, with the launch error message in the result rather than an
        // exception.
        var result = await _runtime.RespondAsync(await NextInvitationAsync(room.RoomId), new InvitationDecisionInput(InvitationDecision.Accept));
        Assert.Equal(_codex.LaunchFailure.Message, result.LaunchError);

        var republished = await NextInvitationAsync(room.RoomId);
        // The same room's invitation is published again, carrying the failure message as its
        // recovery error.
        Assert.Equal(_codex.LaunchFailure.Message, republished.TaskRecoveryError);
        // Clearing the failure lets the background retry succeed; the outbox is polled until the
        // invitation's entry has a task.
        _codex.LaunchFailure = null;
        var recovered = await Eventually.WaitAsync(() => _outbox.GetAsync(room.Invitation.Id).AsTask(), item => item?.Task is not null);
        // Only the prefix is checked, because failed attempts also advance the fake's launch
        // count.
        Assert.StartsWith("thread-", recovered!.Task!.ThreadId);
    }
}
