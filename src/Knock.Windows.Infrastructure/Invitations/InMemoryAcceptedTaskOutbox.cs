/*
 * Stores accepted-task outbox items in process memory, one per invitation event id, so entries are
 * lost when the process exits.
 */
namespace Knock.Windows.Infrastructure.Invitations;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

public sealed class InMemoryAcceptedTaskOutbox :
    IAcceptedTaskOutbox
{
    /// <summary>
    /// Ordinal keys keep ids that differ only in case as separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, AcceptedTaskOutboxItem> _items =
        new(StringComparer.Ordinal);

    public ValueTask<AcceptedTaskOutboxItem?> GetAsync(string invitationEventId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An unknown id leaves item null, so the caller gets null rather than an exception.
        _items.TryGetValue(invitationEventId, out var item);
        return ValueTask.FromResult<AcceptedTaskOutboxItem?>(item);
    }

    public async IAsyncEnumerable<AcceptedTaskOutboxItem> ListAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Sorts a snapshot of the values by UpdatedAt, oldest first, so items upserted during
        // enumeration are not seen.
        foreach (var item in _items.Values.OrderBy(item => item.UpdatedAt))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
            // Yields control after each item so the enumeration does not finish synchronously.
            await Task.Yield();
        }
    }

    public ValueTask UpsertAsync(AcceptedTaskOutboxItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        cancellationToken.ThrowIfCancellationRequested();
        // Replaces any existing item with the same id, so the last upsert wins.
        _items[item.InvitationEventId] = item;
        return ValueTask.CompletedTask;
    }

    public ValueTask DeleteAsync(string invitationEventId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Deleting an absent id does nothing.
        _items.TryRemove(invitationEventId, out _);
        return ValueTask.CompletedTask;
    }
}
