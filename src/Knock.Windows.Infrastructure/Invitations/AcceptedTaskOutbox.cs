/*
 * Declares a store of accepted-task items keyed by invitation event id, with lookup, listing,
 * upsert and delete. It also declares a launcher that turns a launch request into an
 * InvitationTask.
 */
using Knock.Windows.Contracts;

namespace Knock.Windows.Infrastructure.Invitations;

public interface IAcceptedTaskOutbox
{
    /// <summary>
    /// The nullable return type lets a lookup report that no item exists.
    /// </summary>
    ValueTask<AcceptedTaskOutboxItem?> GetAsync(
        string invitationEventId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Streams items as an async sequence instead of returning a filled list.
    /// </summary>
    IAsyncEnumerable<AcceptedTaskOutboxItem> ListAsync(
        CancellationToken cancellationToken = default);
    ValueTask UpsertAsync(
        AcceptedTaskOutboxItem item,
        CancellationToken cancellationToken = default);
    ValueTask DeleteAsync(
        string invitationEventId,
        CancellationToken cancellationToken = default);
}

public interface IInvitationTaskLauncher
{
    ValueTask<InvitationTask> LaunchInvitationTaskAsync(
        InvitationTaskLaunchRequest request,
        CancellationToken cancellationToken = default);
}
