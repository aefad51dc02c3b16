using Knock.Windows.App.Presentation;

namespace Knock.Windows.App.Runtime;

/// <summary>What the windows, view models and App ask of Knock's runtime.</summary>
public interface IWindowsAppRuntime
{
    /// <summary>
    /// Null when no invitation is current; the view models only read it and never set it.
    /// </summary>
    InvitationPresentation? CurrentInvitation { get; }
    GatewayPresentation CurrentGateway { get; }

    event EventHandler<InvitationReceivedEventArgs>? InvitationReceived;
    event EventHandler<GatewayStateChangedEventArgs>? GatewayStateChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Callers here treat a thrown OperationCanceledException as a silent abort. They turn any
    /// other exception into a failure result.
    /// </summary>
    Task<RuntimeActionResult> RespondToInvitationAsync(InvitationPresentation invitation, InvitationDecision decision, string? note, CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> RetryAcceptedTaskAsync(InvitationPresentation invitation, CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> UpdateLaunchAtLoginAsync(bool enabled, CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> UpdateUsernameAsync(string username, CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> UploadAvatarAsync(ReadOnlyMemory<byte> content, string contentType, CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> ResetAvatarAsync(CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> RetrySetupAsync(CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> RepairAsync(CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> CopyDiagnosticsAsync(CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> DisconnectAsync(CancellationToken cancellationToken = default);
    Task<RuntimeActionResult> ResetAsync(CancellationToken cancellationToken = default);
    Task ShutdownAsync(CancellationToken cancellationToken = default);
}

/// <summary>A runtime that can take an activation link (a Knock join link).</summary>
public interface IActivationAwareWindowsAppRuntime : IWindowsAppRuntime
{
    /// <summary>
    /// The bool reports whether this runtime took the link. Callers decide what to do with one it
    /// does not take.
    /// </summary>
    Task<bool> HandleActivationUriAsync(Uri activationUri, CancellationToken cancellationToken = default);
}
