/*
 * Records a local user's accept or decline answer to a room invitation and, for acceptances,
 * launches the invited task. Concurrent calls for one invitation EventId share a single running
 * response, and conflicting answers are rejected. An acceptance is written to the outbox before
 * the decision event is appended to the room. The server's event is persisted before any launch,
 * and the attempt count before each launch, so recovery can resume after a crash or failure. Three
 * in-memory maps keyed by EventId track running responses, decisions appended in this process and
 * tasks launched in this process.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;

namespace Knock.Windows.Infrastructure.Invitations;

/// <summary>
/// Serializes and idempotently commits the human's invitation decision. Task launch recovery waits
/// until the accepted participant event is durably in the room.
/// </summary>
public sealed class InvitationDecisionCoordinator
{
    /// <summary>
    /// Compared against string.Length, so the limit counts UTF-16 code units.
    /// </summary>
    private const int MaximumNoteLength = 4_000;
    private readonly IKnockApiClient _api;
    private readonly IInvitationTaskLauncher _taskLauncher;
    private readonly IAcceptedTaskOutbox _outbox;
    private readonly string _localUserId;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Holds one entry per invitation while its response runs. The entry is removed when that
    /// response's task finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, InFlightDecision> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Decisions appended by this instance are never evicted. They let later calls reuse the server
    /// event instead of appending again, and reject a different answer.
    /// </summary>
    private readonly ConcurrentDictionary<string, CommittedDecision> _committed = new(StringComparer.Ordinal);
    /// <summary>
    /// A launched task is kept here even when writing it to the outbox fails, so the same process
    /// never launches it twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, InvitationTask> _completedTasks = new(StringComparer.Ordinal);

    public InvitationDecisionCoordinator(
        IKnockApiClient api,
        IInvitationTaskLauncher taskLauncher,
        IAcceptedTaskOutbox outbox,
        string localUserId,
        TimeProvider? timeProvider = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _taskLauncher = taskLauncher ?? throw new ArgumentNullException(nameof(taskLauncher));
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        ArgumentException.ThrowIfNullOrWhiteSpace(localUserId);
        _localUserId = localUserId;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The input is normalized first, so a blank note and a null note count as the same decision.
    /// The Lazy guarantees that RespondOnceAsync starts at most once per map entry, even if
    /// GetOrAdd races and builds candidates that are then discarded. The shared operation runs with
    /// the cancellation token of the caller whose candidate won.
    /// </summary>
    public async ValueTask<InvitationDecisionResult> RespondAsync(
        IncomingInvitation invitation,
        InvitationDecisionInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        var normalized = Validate(input);
        var candidate = new InFlightDecision(
            normalized,
            new Lazy<Task<InvitationDecisionResult>>(
                () => RespondOnceAsync(invitation, normalized, cancellationToken),
                LazyThreadSafetyMode.ExecutionAndPublication));
        var owner = _inFlight.GetOrAdd(invitation.EventId, candidate);
        // A second caller asking for a different decision or note while one is running fails
        // immediately rather than waiting.
        if (!SameDecision(owner.Input, normalized))
        {
            throw new InvalidOperationException("This invitation is already receiving a different response.");
        }

        var operation = owner.Operation.Value;
        // Only the caller that created the entry registers the cleanup, so each entry gets exactly
        // one removal continuation.
        if (ReferenceEquals(owner, candidate))
        {
            _ = operation.ContinueWith(
                static (task, state) =>
                {
                    var removal = (InFlightRemoval)state!;
                    // The KeyValuePair overload removes the key only while it still maps to this
                    // same entry. It cannot evict a newer entry added for the same EventId later.
                    _ = removal.Owner._inFlight.TryRemove(new KeyValuePair<string, InFlightDecision>(
                        removal.EventId,
                        removal.Decision));
                },
                new InFlightRemoval(this, invitation.EventId, owner),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        try
        {
            // WaitAsync lets each caller stop waiting on its own token without cancelling the
            // shared operation for the others.
            return await operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ReferenceEquals(owner, candidate) && !cancellationToken.IsCancellationRequested)
        {
            // The caller that started the shared response cancelled it; this caller did not, so it responds on its own.
            return await RespondAsync(invitation, input, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Recovers an accepted task from its durable intent.
    /// </summary>
    public async ValueTask<InvitationDecisionResult> RetryTaskAsync(
        IncomingInvitation invitation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        // Recovery only proceeds for an outbox entry that belongs to this user and records an
        // acceptance.
        var queued = await _outbox.GetAsync(invitation.EventId, cancellationToken).ConfigureAwait(false);
        if (queued is null
            || !string.Equals(queued.LocalUserId, _localUserId, StringComparison.Ordinal)
            || queued.Input.Decision != InvitationDecision.Accept)
        {
            throw new InvalidOperationException("This invitation has not been accepted yet.");
        }

        // The stored invitation and input are replayed exactly, so the note comparison in
        // RespondOnceAsync matches the outbox entry.
        return await RespondAsync(queued.Invitation, queued.Input, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Recovers every pending accepted invitation queued for the local user.
    /// </summary>
    public async IAsyncEnumerable<AcceptedTaskRecoveryResult> RetryPendingTasksAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Entries for other users and entries that are not pending are skipped.
        await foreach (var queued in _outbox.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!string.Equals(queued.LocalUserId, _localUserId, StringComparison.Ordinal) || !queued.IsPending)
            {
                continue;
            }

            InvitationDecisionResult result;
            // Cancellation still propagates and ends the enumeration, while any other failure
            // skips just this item.
            try
            {
                result = await RespondAsync(queued.Invitation, queued.Input, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The outbox keeps this accepted task for the next recovery; the others are still recovered.
                continue;
            }

            // Results that carry a LaunchError are still yielded, so the caller sees which
            // recoveries did not finish.
            yield return new AcceptedTaskRecoveryResult(queued.Invitation, result);
        }
    }

    /// <summary>
    /// Derives a stable SHA-256 idempotency key from the invitation's <c>EventId</c>.
    /// </summary>
    public static string StableIdempotencyKey(string invitationEventId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invitationEventId);
        // The same EventId always yields the same key. The result is the 21-character prefix plus
        // 64 lowercase hex digits of the 32-byte digest, 85 characters in all.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(invitationEventId));
        return "knock-win-invitation-" + Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// A match on a listed API code is enough. Otherwise, an exception of any type matches when its
    /// message contains one of the phrases, compared case-insensitively.
    /// </summary>
    public static bool IsStaleInvitationError(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (exception is KnockApiException api
            && api.Code is "room_expired" or "room_terminal" or "membership_already_resolved")
        {
            return true;
        }

        return exception.Message.Contains("expired before it was accepted", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("collaboration room is already closed", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("no longer available", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<InvitationDecisionResult> RespondOnceAsync(
        IncomingInvitation invitation,
        InvitationDecisionInput input,
        CancellationToken cancellationToken)
    {
        // Rejects a second, different answer that this process has already sent to the server.
        if (_committed.TryGetValue(invitation.EventId, out var remembered) && !SameDecision(remembered.Input, input))
        {
            throw new InvalidOperationException("This invitation has already received a different response.");
        }

        var idempotencyKey = StableIdempotencyKey(invitation.EventId);
        // The outbox covers answers from earlier runs. An entry written for another user, or
        // holding a different input, also blocks this answer.
        var queued = await _outbox.GetAsync(invitation.EventId, cancellationToken).ConfigureAwait(false);
        if (queued is not null
            && (!string.Equals(queued.LocalUserId, _localUserId, StringComparison.Ordinal)
                || !SameDecision(queued.Input, input)))
        {
            throw new InvalidOperationException("This invitation has already received a different response.");
        }

        // A decision already appended in this process is reused, so the append below is skipped.
        var decisionEvent = remembered?.Event;
        if (input.Decision == InvitationDecision.Accept)
        {
            // The task is already launched and stored, so nothing is appended or launched again.
            if (queued?.Task is { } persistedTask)
            {
                _completedTasks[invitation.EventId] = persistedTask;
                return SuccessfulJoin(queued.DecisionEvent!, persistedTask);
            }

            // Only acceptances have outbox entries, so a decline never picks up an event from the
            // outbox.
            decisionEvent ??= queued?.DecisionEvent;
            // The intent is stored before the server call. If the process stops after the server
            // records the join, RetryPendingTasksAsync still finds the entry.
            if (queued is null)
            {
                queued = new AcceptedTaskOutboxItem(
                    _localUserId,
                    invitation.EventId,
                    invitation,
                    input,
                    idempotencyKey,
                    DecisionEvent: null,
                    Task: null,
                    LaunchAttempts: 0,
                    LastError: null,
                    UpdatedAt: _timeProvider.GetUtcNow());
                await _outbox.UpsertAsync(queued, cancellationToken).ConfigureAwait(false);
            }
        }

        // Every attempt for this invitation sends the same idempotency key, derived from its
        // EventId.
        if (decisionEvent is null)
        {
            RoomEvent appended;
            try
            {
                appended = await _api.AppendEventAsync(
                    invitation.RoomId,
                    CreateDecisionEvent(input, invitation.EventId, idempotencyKey),
                    cancellationToken).ConfigureAwait(false);
                // If the server returns the other event type, this throws. That message matches
                // none of the stale phrases, so it reaches the caller.
                ValidateDecisionEvent(appended, input.Decision);
            }
            catch (Exception exception) when (IsStaleInvitationError(exception))
            {
                // A closed invitation leaves nothing to recover, so its queued acceptance is
                // dropped. Declines never have one.
                if (queued is not null)
                {
                    await _outbox.DeleteAsync(invitation.EventId, cancellationToken).ConfigureAwait(false);
                }

                return new InvitationDecisionResult(
                    input.Decision,
                    Event: null,
                    Task: null,
                    LaunchError: null,
                    LaunchReplayable: null,
                    InvitationClosed: true);
            }

            decisionEvent = appended;
            remembered = new CommittedDecision(input, decisionEvent);
            _committed[invitation.EventId] = remembered;
        }

        // A decline is finished once its event is appended. It writes nothing to the outbox and
        // launches nothing.
        if (input.Decision == InvitationDecision.Decline)
        {
            return new InvitationDecisionResult(
                input.Decision,
                decisionEvent,
                Task: null,
                LaunchError: null,
                LaunchReplayable: null,
                InvitationClosed: null);
        }

        // The server event is stored in the outbox entry before any launch attempt, and LastError
        // is cleared.
        queued = (queued ?? new AcceptedTaskOutboxItem(
            _localUserId,
            invitation.EventId,
            invitation,
            input,
            idempotencyKey,
            decisionEvent,
            Task: null,
            LaunchAttempts: 0,
            LastError: null,
            UpdatedAt: _timeProvider.GetUtcNow())) with
        {
            // Persist the server's event before any task is attempted.
            DecisionEvent = decisionEvent,
            LastError = null,
            UpdatedAt = _timeProvider.GetUtcNow()
        };
        try
        {
            // If this write fails, the acceptance is already on the server but not recoverable
            // from the outbox. That is why the result is marked not replayable, while cancellation
            // still propagates.
            await _outbox.UpsertAsync(queued, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new InvitationDecisionResult(
                input.Decision,
                decisionEvent,
                Task: null,
                LaunchError: "Acceptance was recorded, but task recovery could not be queued: " + exception.Message,
                LaunchReplayable: false,
                InvitationClosed: null);
        }
        // Covers a task launched earlier in this process whose outbox update failed. It is
        // returned without launching again.
        if (_completedTasks.TryGetValue(invitation.EventId, out var completedTask))
        {
            return SuccessfulJoin(decisionEvent, completedTask);
        }

        // The attempt is counted and persisted before launching, so a crash mid-launch still shows
        // it. For example, an entry at 2 attempts is stored with 3. At int.MaxValue, checked
        // throws OverflowException.
        var attempting = queued with
        {
            LaunchAttempts = checked(queued.LaunchAttempts + 1),
            LastError = null,
            UpdatedAt = _timeProvider.GetUtcNow()
        };
        // This write sits outside the try, so a failure here propagates to the caller and no
        // launch happens.
        await _outbox.UpsertAsync(attempting, cancellationToken).ConfigureAwait(false);
        try
        {
            var task = await _taskLauncher.LaunchInvitationTaskAsync(
                new InvitationTaskLaunchRequest(
                    invitation,
                    invitation.EventId,
                    InvitationMapper.TaskName(invitation),
                    InvitationMapper.TaskPrompt(invitation)),
                cancellationToken).ConfigureAwait(false);
            // The task is stored in memory first, so it survives a failure of the outbox write
            // that follows.
            _completedTasks[invitation.EventId] = task;
            try
            {
                // Once Task is stored, a later call returns early at the persisted-task check
                // without launching.
                await _outbox.UpsertAsync(attempting with
                {
                    Task = task,
                    LastError = null,
                    UpdatedAt = _timeProvider.GetUtcNow()
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The in-process completion above remains authoritative.
            }

            return SuccessfulJoin(decisionEvent, task);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The entry keeps its event and attempt count, and records the error for the next
            // recovery.
            try
            {
                await _outbox.UpsertAsync(attempting with
                {
                    LastError = exception.Message,
                    UpdatedAt = _timeProvider.GetUtcNow()
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Preserve the original launch error; the accepted event above remains authoritative.
            }

            // The decision stands on the server, so a retry only needs to launch the task again.
            return new InvitationDecisionResult(
                input.Decision,
                decisionEvent,
                Task: null,
                LaunchError: exception.Message,
                LaunchReplayable: true,
                InvitationClosed: null);
        }
    }

    /// <summary>
    /// Rejects undefined decision values, notes over the limit, and declines without a non-blank
    /// reason. A whitespace-only note becomes null, so an Accept with note "   " proceeds as an
    /// Accept with no note.
    /// </summary>
    private static InvitationDecisionInput Validate(InvitationDecisionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!Enum.IsDefined(input.Decision))
        {
            throw new ArgumentOutOfRangeException(nameof(input), "Choose whether to accept or decline the request.");
        }

        if (input.Note?.Length > MaximumNoteLength)
        {
            throw new ArgumentException("Additional information cannot exceed 4,000 characters.", nameof(input));
        }

        if (input.Decision == InvitationDecision.Decline && string.IsNullOrWhiteSpace(input.Note))
        {
            throw new ArgumentException("A human-authored reason is required to decline a Knock invitation.", nameof(input));
        }

        return string.IsNullOrWhiteSpace(input.Note)
            ? input with { Note = null }
            : input;
    }

    /// <summary>
    /// The payload always carries sourceEventId. It also carries the note when there is one, and
    /// the event is attributed to the "human" actor.
    /// </summary>
    private static AppendEventInput CreateDecisionEvent(
        InvitationDecisionInput input,
        string invitationEventId,
        string idempotencyKey)
    {
        var data = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["sourceEventId"] = JsonSerializer.SerializeToElement(invitationEventId, ContractJson.Options)
        };
        if (input.Note is not null)
        {
            // Acceptances and declines store the note under separate field names.
            var noteKey = input.Decision == InvitationDecision.Accept
                ? "acceptanceNote"
                : "declineReason";
            data[noteKey] = JsonSerializer.SerializeToElement(input.Note, ContractJson.Options);
        }

        return new AppendEventInput(
            input.Decision == InvitationDecision.Accept
                ? "participant.joined" : "participant.declined",
            "human",
            idempotencyKey,
            data);
    }

    /// <summary>
    /// Builds the result for a completed acceptance: both the event and the task are set, and there
    /// is no error.
    /// </summary>
    private static InvitationDecisionResult SuccessfulJoin(RoomEvent decisionEvent, InvitationTask task) =>
        new(InvitationDecision.Accept, decisionEvent, task, LaunchError: null, LaunchReplayable: null, InvitationClosed: null);

    /// <summary>
    /// Uses the same type names as CreateDecisionEvent, so the returned event must be of the type
    /// that was requested.
    /// </summary>
    private static void ValidateDecisionEvent(RoomEvent roomEvent, InvitationDecision decision)
    {
        var expectedType = decision == InvitationDecision.Accept
            ? "participant.joined" : "participant.declined";
        if (!string.Equals(roomEvent.Type, expectedType, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("This invitation has already received a different response.");
        }
    }

    /// <summary>
    /// Note comparison is ordinal, so "Yes" and "yes" count as different answers.
    /// </summary>
    private static bool SameDecision(InvitationDecisionInput left, InvitationDecisionInput right) =>
        left.Decision == right.Decision && string.Equals(left.Note, right.Note, StringComparison.Ordinal);

    /// <summary>
    /// Pairs the normalized input with its lazily started operation, so callers can compare inputs
    /// before sharing the task.
    /// </summary>
    private sealed record InFlightDecision(InvitationDecisionInput Input, Lazy<Task<InvitationDecisionResult>> Operation);

    /// <summary>
    /// Passed as continuation state so the static lambda needs no closure.
    /// </summary>
    private sealed record InFlightRemoval(
        InvitationDecisionCoordinator Owner,
        string EventId,
        InFlightDecision Decision);

    /// <summary>
    /// Keeps the input alongside the server event so a later conflicting answer can be detected.
    /// </summary>
    private sealed record CommittedDecision(InvitationDecisionInput Input, RoomEvent Event);
}
