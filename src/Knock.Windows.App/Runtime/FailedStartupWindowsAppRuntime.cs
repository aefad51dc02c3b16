using Knock.Windows.App.Presentation;

namespace Knock.Windows.App.Runtime;

/// <summary>
/// The runtime App falls back to when composition throws: Settings shows why, and every action fails with that reason.
/// </summary>
public sealed class FailedStartupWindowsAppRuntime(Exception error) : IWindowsAppRuntime
{
    /// <summary>
    /// A null error throws at construction, not later in Fail. An error with message "x" gives
    /// "Knock could not start: x".
    /// </summary>
    private readonly string _reason = "Knock could not start: " + (error ?? throw new ArgumentNullException(nameof(error))).Message;

    public InvitationPresentation? CurrentInvitation => null;

    public GatewayPresentation CurrentGateway => new(
        SetupStage.Error, string.Empty, false, false, false, false, false, false,
        typeof(FailedStartupWindowsAppRuntime).Assembly.GetName().Version?.ToString(3) ?? "1.0.0", string.Empty, _reason);

    /// <summary>
    /// Empty accessors: no invitation ever arrives here, so no handler is kept.
    /// </summary>
    public event EventHandler<InvitationReceivedEventArgs>? InvitationReceived { add { } remove { } }
    public event EventHandler<GatewayStateChangedEventArgs>? GatewayStateChanged;

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        GatewayStateChanged?.Invoke(this, new GatewayStateChangedEventArgs(CurrentGateway));
        return Task.CompletedTask;
    }

    public Task<RuntimeActionResult> RespondToInvitationAsync(InvitationPresentation invitation, InvitationDecision decision, string? note, CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> RetryAcceptedTaskAsync(InvitationPresentation invitation, CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> UpdateLaunchAtLoginAsync(bool enabled, CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> UpdateUsernameAsync(string username, CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> UploadAvatarAsync(ReadOnlyMemory<byte> content, string contentType, CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> ResetAvatarAsync(CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> RetrySetupAsync(CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> RepairAsync(CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> CopyDiagnosticsAsync(CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> DisconnectAsync(CancellationToken cancellationToken = default) => Fail();
    public Task<RuntimeActionResult> ResetAsync(CancellationToken cancellationToken = default) => Fail();
    public Task ShutdownAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    private Task<RuntimeActionResult> Fail() => Task.FromResult(RuntimeActionResult.Failure(_reason));
}
