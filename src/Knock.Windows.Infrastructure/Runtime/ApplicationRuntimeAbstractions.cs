/*
 * Declares the runtime services the application depends on: a Codex runtime that also launches
 * invitation tasks, and stores for gateway settings and a single credential string. It also covers
 * join-link parsing, a launch-at-login toggle, an MCP runtime that is readied with a connection
 * and fed remote room events, and profile image upload and reset. Each method is asynchronous and
 * takes an optional cancellation token.
 */
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Invitations;

namespace Knock.Windows.Infrastructure.Runtime;

/// <summary>
/// Inherits LaunchInvitationTaskAsync, so any Codex runtime can be passed wherever an
/// IInvitationTaskLauncher is required.
/// </summary>
public interface ICodexRuntime : IInvitationTaskLauncher
{
    ValueTask<BridgeStatus> InspectAsync(CancellationToken cancellationToken = default);
    ValueTask<BridgeStatus> SignInAsync(CancellationToken cancellationToken = default);
    ValueTask ShutdownAsync(CancellationToken cancellationToken = default);
}

public interface IGatewaySettingsStore
{
    ValueTask<PersistedGatewayState> LoadAsync(CancellationToken cancellationToken = default);
    ValueTask SaveAsync(PersistedGatewayState state, CancellationToken cancellationToken = default);
    ValueTask ClearAsync(CancellationToken cancellationToken = default);
}

public interface IGatewayCredentialStore
{
    ValueTask<string?> ReadAsync(CancellationToken cancellationToken = default);
    ValueTask WriteAsync(string credential, CancellationToken cancellationToken = default);
    ValueTask ClearAsync(CancellationToken cancellationToken = default);
}

public interface IJoinActivationRuntime
{
    /// <summary>
    /// The nullable result lets parsing report that an activation URI yields no prefill.
    /// </summary>
    ValueTask<JoinPrefill?> ParseJoinAsync(Uri activationUri, CancellationToken cancellationToken = default);
}

public interface ILaunchAtLoginRuntime
{
    ValueTask<bool> GetEnabledAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bool as well as taking one, so the caller gets a state value back from the call.
    /// </summary>
    ValueTask<bool> SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}

public interface IMcpRuntime
{
    ValueTask<McpRuntimeState> EnsureReadyAsync(
        McpRuntimeConnection connection,
        CancellationToken cancellationToken = default);
    ValueTask ConsumeRemoteEventsAsync(
        IReadOnlyList<RoomEvent> events,
        CancellationToken cancellationToken = default);
    ValueTask StopAsync(CancellationToken cancellationToken = default);
}

public interface IProfileImageRuntime
{
    /// <summary>
    /// Both methods receive the API client as an argument instead of holding one, so the caller
    /// picks which authenticated client performs the request.
    /// </summary>
    ValueTask<KnockUser> UploadAsync(
        IKnockApiClient api,
        ReadOnlyMemory<byte> content,
        string contentType,
        CancellationToken cancellationToken = default);

    ValueTask<KnockUser> ResetAsync(
        IKnockApiClient api,
        CancellationToken cancellationToken = default);
}
