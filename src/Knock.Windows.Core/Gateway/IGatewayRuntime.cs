/*
 * Declares what a gateway runtime exposes to callers. Two async streams publish gateway snapshots
 * and incoming invitations. ExecuteAsync accepts any IGatewayCommand record and returns a
 * GatewaySnapshot. The remaining methods act on a single IncomingInvitation, an activation URI, or
 * the runtime as a whole. Every member takes an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Knock.Windows.Contracts;

namespace Knock.Windows.Core;

public interface IGatewayRuntime
{
    IAsyncEnumerable<GatewaySnapshot> ObserveSnapshotsAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<IncomingInvitation> ObserveInvitationsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// All command records, such as RefreshCommand or SignInCommand, go through this single entry
    /// point.
    /// </summary>
    ValueTask<GatewaySnapshot> ExecuteAsync(IGatewayCommand command, CancellationToken cancellationToken = default);
    ValueTask<InvitationDecisionResult> RespondAsync(IncomingInvitation invitation, InvitationDecisionInput input, CancellationToken cancellationToken = default);
    ValueTask<InvitationDecisionResult> RetryTaskAsync(IncomingInvitation invitation, CancellationToken cancellationToken = default);
    ValueTask ResolveAsync(IncomingInvitation invitation, CancellationToken cancellationToken = default);
    ValueTask SnoozeAsync(IncomingInvitation invitation, CancellationToken cancellationToken = default);
    ValueTask<bool> HandleActivationUriAsync(Uri activationUri, CancellationToken cancellationToken = default);
    ValueTask ShutdownAsync(CancellationToken cancellationToken = default);
}
