/*
 * Buffers recently published room events and hands each one to at most one waiting watch request
 * at a time. PublishAsync stores events and offers them to waiters that PrepareAsync registered,
 * oldest first. A waiter's matching events become a claim, and the caller must later Commit or
 * Release it. A publication that crosses a live claim stays pending until no claim remains on its
 * events. It then resolves with the committed ids, or fails if a released event was never
 * consumed. One lock guards every shared collection, and the Locked helpers assume the caller
 * already holds it.
 */
using Knock.Windows.Contracts;

namespace Knock.Windows.App.Composition;

/// <summary>
///     Durable room-event ownership for a local Knock MCP gateway. Recent events can outlive a single waiter so a
///     disconnected MCP call cannot consume an otherwise undelivered realtime message.
/// </summary>
internal sealed class RealtimeEventInbox
{
    private readonly object _gate = new();
    /// <summary>
    /// Events by id, forming the pool offered to waiters; republishing an id replaces the stored
    /// event but keeps its state.
    /// </summary>
    private readonly Dictionary<string, RoomEvent> _recent = new(StringComparer.Ordinal);
    /// <summary>
    /// Disposition of each buffered event; a Claimed entry also carries the id of the claim that
    /// owns it.
    /// </summary>
    private readonly Dictionary<string, EventState> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, Waiter> _waiters = [];
    /// <summary>
    /// Registration order of waiters, so earlier waiters get first pick during each dispatch pass.
    /// </summary>
    private readonly List<Guid> _waiterOrder = [];
    /// <summary>
    /// Outstanding claims awaiting Commit or Release, both of which remove the entry.
    /// </summary>
    private readonly Dictionary<Guid, ClaimRecord> _claims = [];
    /// <summary>
    /// PublishAsync calls still waiting because one of their events was Claimed when checked.
    /// </summary>
    private readonly Dictionary<Guid, Publication> _publications = [];

    /// <summary>
    ///     Atomically publishes a durable delivery plus any realtime projection. A durable replay supersedes an older
    ///     transient claim, but its resulting claim is committed only after the tray has consumed the notification.
    /// </summary>
    public async Task<IReadOnlySet<string>> PublishAsync(
        IReadOnlyList<RoomEvent> events,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(events);
        cancellationToken.ThrowIfCancellationRequested();
        // An empty batch returns an empty set without taking the lock or touching any state.
        if (events.Count == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        Task<IReadOnlySet<string>> pending;
        Guid publicationId;
        lock (_gate)
        {
            var eventIds = events.Select(static roomEvent => roomEvent.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var roomEvent in events)
            {
                _recent[roomEvent.Id] = roomEvent;
                // TryAdd keeps an existing disposition, so a replayed id that is claimed,
                // committed or visible-owned is not offered to waiters again.
                _states.TryAdd(roomEvent.Id, new EventState(EventDisposition.Available));
            }

            // Dispatch runs before the consumed check, so a registered waiter can claim these
            // events here and make this publication wait on that claim.
            DispatchAvailableEventsLocked(events);
            TrimRecentEventsLocked(eventIds);
            // Null means an id is still Claimed; otherwise the set holds the ids some waiter
            // already committed.
            var consumedEventIds = StableConsumedEventIdsLocked(eventIds);
            if (consumedEventIds is not null)
            {
                // Ids that nobody claimed become VisibleOwned and stop being offered to waiters.
                AssignRemainingEventsToVisibleDeliveryLocked(eventIds);
                return consumedEventIds;
            }

            publicationId = Guid.NewGuid();
            var completion = new TaskCompletionSource<IReadOnlySet<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _publications[publicationId] = new Publication(eventIds, new HashSet<string>(StringComparer.Ordinal), completion);
            SettlePublicationsLocked();
            pending = completion.Task;
        }

        try
        {
            // The task completes through SettlePublicationsLocked after a Commit or Release, or
            // fails when Reset stops the inbox.
            return await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                // A cancelled caller drops its publication so settlement no longer completes it;
                // the claims it waited on are left in place.
                _publications.Remove(publicationId);
            }

            throw;
        }
    }

    /// <summary>
    /// Returns matching events as a claim, either at once from the buffer or when a later
    /// publication dispatches them, and returns Empty if the timeout passes first. The caller owns
    /// any claim with events and must Commit or Release it.
    /// </summary>
    public async Task<RealtimeEventClaim> PrepareAsync(
        McpRealtimeWatchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        Task pending;
        TimeSpan delay;
        Guid waiterId;
        Task<RealtimeEventClaim> completion;
        lock (_gate)
        {
            // Searches the whole buffer, so events published before this call or released by
            // another caller can be taken immediately.
            var available = AvailableMatchingEventsLocked(request, _recent.Values);
            if (available.Count > 0)
            {
                var immediate = MakeClaimLocked(available);
                if (cancellationToken.IsCancellationRequested)
                {
                    // The gateway cancelled after this result became available.
                    // Do not expose a claim the handler will never return.
                    ReleaseLocked(immediate);
                    throw new OperationCanceledException(cancellationToken);
                }

                return immediate;
            }

            waiterId = Guid.NewGuid();
            var waiter = new TaskCompletionSource<RealtimeEventClaim>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters[waiterId] = new Waiter(request, waiter);
            _waiterOrder.Add(waiterId);
            completion = waiter.Task;
        }

        using var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A null timeout waits without limit and a negative one counts as zero, which removes the
        // waiter at once unless a dispatch already completed it.
        delay = request.Timeout is { } timeout
            ? timeout <= TimeSpan.Zero ? TimeSpan.Zero : timeout
            : Timeout.InfiniteTimeSpan;
        // The linked source lets the finally block stop the delay timer however the wait ends.
        pending = Task.Delay(delay, wake.Token);
        try
        {
            // Cancelling the caller's token also ends the delay, so cancellation takes the same
            // removal path as a timeout.
            if (await Task.WhenAny(completion, pending).ConfigureAwait(false) == completion)
            {
                var completed = await completion.ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    Release(completed);
                    throw new OperationCanceledException(cancellationToken);
                }

                return completed;
            }

            // If the waiter is already gone, a dispatch completed it after the race, so its claim
            // must still be returned or released.
            var removed = false;
            lock (_gate)
            {
                if (_waiters.Remove(waiterId))
                {
                    _waiterOrder.Remove(waiterId);
                    removed = true;
                }
            }

            if (removed)
            {
                // A closed or reconnected realtime stream returns its empty
                // cycle without permitting that cancelled attempt to drain a
                // newer stream's publication through its completion task.
                cancellationToken.ThrowIfCancellationRequested();
                return RealtimeEventClaim.Empty;
            }

            // This also rethrows the exception Reset sets on a waiter.
            var raced = await completion.ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested)
            {
                Release(raced);
                throw new OperationCanceledException(cancellationToken);
            }

            return raced;
        }
        finally
        {
            wake.Cancel();
        }
    }

    /// <summary>Marks a delivered claim as durable so later identical fanout events are not replayed.</summary>
    public void Commit(RealtimeEventClaim claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        lock (_gate)
        {
            // Empty and already committed or released claims have no record, so they are ignored.
            if (claim.Id is not { } claimId || !_claims.Remove(claimId, out var record))
            {
                return;
            }

            foreach (var eventId in record.EventIds)
            {
                // Only events still held by this exact claim change, leaving ids that were
                // released and reclaimed elsewhere untouched.
                if (_states.TryGetValue(eventId, out var state)
                    && state.Disposition == EventDisposition.Claimed
                    && state.ClaimId == claimId)
                {
                    _states[eventId] = state with { Disposition = EventDisposition.Committed, ClaimId = null };
                }
            }

            // Committing can let a waiting publication resolve.
            SettlePublicationsLocked();
        }
    }

    public void Release(RealtimeEventClaim claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        lock (_gate)
        {
            ReleaseLocked(claim);
        }
    }

    /// <summary>
    /// Fails every pending waiter and publication with OperationCanceledException and drops all
    /// buffered state; claims handed out earlier become no-ops for Commit and Release.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            var closed = new OperationCanceledException("The local Knock MCP gateway stopped.");
            foreach (var waiter in _waiters.Values)
            {
                waiter.Completion.TrySetException(closed);
            }

            foreach (var publication in _publications.Values)
            {
                publication.Completion.TrySetException(closed);
            }

            _recent.Clear();
            _states.Clear();
            _waiters.Clear();
            _waiterOrder.Clear();
            _claims.Clear();
            _publications.Clear();
        }
    }

    internal int BufferedEventCount
    {
        get
        {
            lock (_gate)
            {
                return _recent.Count;
            }
        }
    }

    internal int PendingClaimCount
    {
        get
        {
            lock (_gate)
            {
                return _claims.Count;
            }
        }
    }

    internal int RegisteredWaiterCount
    {
        get
        {
            lock (_gate)
            {
                return _waiters.Count;
            }
        }
    }

    private void ReleaseLocked(RealtimeEventClaim claim)
    {
        if (claim.Id is not { } claimId || !_claims.Remove(claimId, out var record))
        {
            return;
        }

        foreach (var eventId in record.EventIds)
        {
            if (_states.TryGetValue(eventId, out var state) && state.Disposition == EventDisposition.Claimed && state.ClaimId == claimId)
            {
                // Released events become Available again, so a later dispatch can hand them to
                // another waiter.
                _states[eventId] = new EventState(EventDisposition.Available);
            }
        }

        // Do not immediately re-dispatch the just-released claim back to its
        // own timed-out waiter. Another waiting gateway may receive the event;
        // otherwise a later waiter or durable replay will take it.
        foreach (var publication in _publications.Values)
        {
            // Publications note which of their ids were released; if no later claim commits them,
            // settlement fails the publication.
            publication.ReleasedEventIds.UnionWith(publication.EventIds.Intersect(record.EventIds));
        }

        // Offers the whole buffer again, so a released event goes to the oldest matching waiter
        // still registered.
        DispatchAvailableEventsLocked(_recent.Values);
        SettlePublicationsLocked();
    }

    /// <summary>
    /// Gives each waiter, oldest first, all currently available matching candidates as one claim;
    /// claimed events stop being Available, so later waiters in the same pass cannot take them.
    /// </summary>
    private void DispatchAvailableEventsLocked(IEnumerable<RoomEvent> candidates)
    {
        var cachedCandidates = candidates.ToArray();
        // Iterates over a copy because matched waiters are removed inside the loop.
        foreach (var waiterId in _waiterOrder.ToArray())
        {
            if (!_waiters.TryGetValue(waiterId, out var waiter))
            {
                continue;
            }

            var available = AvailableMatchingEventsLocked(waiter.Request, cachedCandidates);
            if (available.Count == 0)
            {
                continue;
            }

            var claim = MakeClaimLocked(available);
            _waiters.Remove(waiterId);
            _waiterOrder.Remove(waiterId);
            // Continuations run asynchronously, so the awaiting PrepareAsync does not resume while
            // this lock is held.
            waiter.Completion.TrySetResult(claim);
        }
    }

    /// <summary>
    /// Marks each event Claimed under a fresh claim id and records the id set that Commit and
    /// Release later match against.
    /// </summary>
    private RealtimeEventClaim MakeClaimLocked(IReadOnlyList<RoomEvent> events)
    {
        var claimId = Guid.NewGuid();
        var eventIds = events.Select(static roomEvent => roomEvent.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var eventId in eventIds)
        {
            _states[eventId] = new EventState(EventDisposition.Claimed, claimId);
        }

        _claims[claimId] = new ClaimRecord(eventIds);
        return new RealtimeEventClaim(claimId, events);
    }

    private List<RoomEvent> AvailableMatchingEventsLocked(
        McpRealtimeWatchRequest request,
        IEnumerable<RoomEvent> events)
    {
        // An event matches when it is in the request's room, past AfterSequence and Available, and
        // is either an interrupt type or a watched type. Interrupt types skip the correlation
        // filter. Results are ordered by room sequence, then by global cursor.
        return events
            .Where(roomEvent => string.Equals(roomEvent.RoomId, request.RoomId, StringComparison.Ordinal)
                && roomEvent.RoomSequence > request.AfterSequence
                && _states.TryGetValue(roomEvent.Id, out var state)
                && state.Disposition == EventDisposition.Available
                && (request.InterruptEventTypes.Contains(roomEvent.Type)
                    || (request.EventTypes.Contains(roomEvent.Type)
                        && (request.CorrelationId is null
                            || string.Equals(roomEvent.CorrelationId, request.CorrelationId, StringComparison.Ordinal)))))
            .OrderBy(static roomEvent => roomEvent.RoomSequence)
            .ThenBy(static roomEvent => roomEvent.GlobalCursor)
            .ToList();
    }

    private IReadOnlySet<string>? StableConsumedEventIdsLocked(IReadOnlySet<string> eventIds)
    {
        if (eventIds.Any(eventId => _states.TryGetValue(eventId, out var state)
            && state.Disposition == EventDisposition.Claimed))
        {
            // A replay may cross a live claim, but its own durable result
            // cannot be committed until the original local consumer releases
            // or commits that claim. Never acknowledge the replay's cursor
            // past that still-pending transient copy.
            return null;
        }

        // Available, VisibleOwned and untracked ids are left out of the result.
        return eventIds.Where(eventId =>
                _states.TryGetValue(eventId, out var state)
                && state.Disposition == EventDisposition.Committed)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Resolves each pending publication once none of its ids is Claimed.
    /// </summary>
    private void SettlePublicationsLocked()
    {
        foreach (var entry in _publications.ToArray())
        {
            var publication = entry.Value;
            var consumedEventIds = StableConsumedEventIdsLocked(publication.EventIds);
            if (consumedEventIds is null)
            {
                continue;
            }

            _publications.Remove(entry.Key);
            // Example: publication {a, b}, where a is released and no other waiter commits it; a
            // stays Available, released {a} minus consumed {} is non-empty, so the publication
            // fails. If another waiter commits a, consumed is {a} and the publication succeeds.
            if (publication.ReleasedEventIds.Except(consumedEventIds).Any())
            {
                publication.Completion.TrySetException(new RealtimeClaimReleasedException());
            }
            else
            {
                AssignRemainingEventsToVisibleDeliveryLocked(publication.EventIds);
                publication.Completion.TrySetResult(consumedEventIds);
            }
        }
    }

    private void AssignRemainingEventsToVisibleDeliveryLocked(IEnumerable<string> eventIds)
    {
        foreach (var eventId in eventIds)
        {
            if (_states.TryGetValue(eventId, out var state) && state.Disposition == EventDisposition.Available)
            {
                _states[eventId] = new EventState(EventDisposition.VisibleOwned);
            }
        }
    }

    /// <summary>
    /// Runs only above 1,000 buffered events, then drops the oldest unprotected events by global
    /// cursor so that about 500 remain. Example: with 1,200 buffered and 100 protected, it removes
    /// 700 of the 1,100 unprotected, leaving 500. A dropped event loses its state, so republishing
    /// that id later starts it as Available.
    /// </summary>
    private void TrimRecentEventsLocked(IReadOnlySet<string> currentEventIds)
    {
        const int softLimit = 1_000;
        const int retainedNonClaimed = 500;
        if (_recent.Count <= softLimit)
        {
            return;
        }

        // Never trim an event that is part of the current publication, a
        // pending claim or an unsettled publication.
        var protectedIds = currentEventIds
            .Concat(_claims.Values.SelectMany(static claim => claim.EventIds))
            .Concat(_publications.Values.SelectMany(static publication => publication.EventIds))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var eventId in _recent.Values
            .Where(roomEvent => !protectedIds.Contains(roomEvent.Id))
            .OrderBy(static roomEvent => roomEvent.GlobalCursor)
            .ThenBy(static roomEvent => roomEvent.Id, StringComparer.Ordinal)
            .Take(Math.Max(0, _recent.Count - retainedNonClaimed))
            .Select(static roomEvent => roomEvent.Id)
            .ToArray())
        {
            _recent.Remove(eventId);
            _states.Remove(eventId);
        }
    }

    private sealed record EventState(EventDisposition Disposition, Guid? ClaimId = null);
    private sealed record Waiter(McpRealtimeWatchRequest Request, TaskCompletionSource<RealtimeEventClaim> Completion);
    private sealed record ClaimRecord(HashSet<string> EventIds);
    private sealed record Publication(
        HashSet<string> EventIds,
        HashSet<string> ReleasedEventIds,
        TaskCompletionSource<IReadOnlySet<string>> Completion);

    private enum EventDisposition
    {
        Available,
        Claimed,
        Committed,
        /// <summary>
        /// Set for ids a publication left unclaimed; such ids are never offered to waiters again.
        /// </summary>
        VisibleOwned
    }
}

internal sealed record RealtimeEventClaim(Guid? Id, IReadOnlyList<RoomEvent> Events)
{
    /// <summary>
    /// Its null Id makes Commit and Release ignore it.
    /// </summary>
    public static RealtimeEventClaim Empty { get; } = new(null, []);
}

/// <summary>
/// Fails a publication whose events were released and left unconsumed when it settled.
/// </summary>
internal sealed class RealtimeClaimReleasedException()
    : Exception("A local MCP waiter released these events before they were delivered.");
