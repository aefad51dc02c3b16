/*
 * Checks how invitations are read from room state and how a decision on one is sent back to the
 * room. InvitationMapperTests builds one room detail holding a local invited guest, a remote host
 * and three invite events. It expects the mapper to pick the newest invite aimed at the local
 * participant, and to return null once the invite is answered or the room is closed.
 * InvitationDecisionCoordinatorTests wires the coordinator to a KnockApiClient over a
 * RecordingHandler, a scriptable task launcher and an in-memory outbox. Each test can then inspect
 * the HTTP requests, launch requests and outbox records that a decision leaves behind.
 */
using System.Net;
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Invitations;

namespace Knock.Windows.Tests;

public sealed class InvitationMapperTests
{
    /// <summary>
    /// Builds the one room that every mapper test reads. The three parameters set the local
    /// participant's membership, the lifecycle phase and the room status; the defaults describe an
    /// invitation still waiting for an answer.
    /// </summary>
    private static RoomDetail Detail(string membership = "invited", string phase = "invited", string status = "open")
    {
        var participants = new List<RoomParticipant>
        {
            new("p-local", "room-1", "user-local", "human", "guest", "Me", membership, Samples.Now),
            new("p-remote", "room-1", "user-remote", "human", "host", "Grace", "joined", Samples.Now, "grace@example.com", new Uri("https://cdn.example/g.png")),
        };
        var room = new Room("room-1", "Plan the launch of the new onboarding flow for every team this quarter", status, "user-remote", "1", Samples.Now, Samples.Now,
            Samples.Now.AddDays(1), new RoomLifecycle(phase, Samples.Now.AddHours(2), null, null, null), participants, 2);
        // Two invites target p-local, with sequences 1 and 2, and one targets p-remote. The later
        // local invite's payload gives a display name and an http avatar. The test expects the
        // name from that payload but the avatar from the host participant's record.
        return new RoomDetail(room, participants, [
            Samples.Event("old", "participant.invited", target: "p-local", sequence: 1),
            Samples.Event("new", "participant.invited", target: "p-local", payload: new { inviter = new { displayName = "Grace H", avatarUrl = "http://insecure.example/a.png" } }, sequence: 2),
            Samples.Event("other", "participant.invited", target: "p-remote", sequence: 3),
        ]);
    }

    [Fact]
    public void PendingInvitationIsReadFromTheLatestInviteForTheLocalHuman()
    {
        var invitation = InvitationMapper.FromRoom(Detail(), "user-local")!;

        Assert.Equal(("room-1", "new"), (invitation.RoomId, invitation.EventId));
        Assert.Equal("Grace H", invitation.Inviter.DisplayName);
        Assert.Equal("grace@example.com", invitation.Inviter.Identifier);
        Assert.Equal(new Uri("https://cdn.example/g.png"), invitation.Inviter.AvatarUrl);
        // The summary is expected to be the leading words of the longer goal, 46 characters here,
        // ending on a whole word with no trailing space.
        Assert.Equal("Plan the launch of the new onboarding flow for", invitation.Summary);
        // The expiry is expected to be the two-hour value given to RoomLifecycle, not the one-day
        // value given to Room.
        Assert.Equal(Samples.Now.AddHours(2), invitation.InvitationExpiresAt);
    }

    /// <summary>
    /// Each row changes one thing from the pending default: the local user already joined, the
    /// lifecycle reached terminal, or the room expired. Any one of these is expected to yield null.
    /// </summary>
    [Theory]
    [InlineData("joined", "invited", "open")]
    [InlineData("invited", "terminal", "open")]
    [InlineData("invited", "invited", "expired")]
    public void AnsweredOrClosedRoomsHoldNoInvitation(string membership, string phase, string status)
    {
        Assert.Null(InvitationMapper.FromRoom(Detail(membership, phase, status), "user-local"));
    }

    /// <summary>
    /// A match needs both the participant.invited type and a recipientUserId equal to the local
    /// user. The third case shows that the right recipient on another event type is not enough.
    /// </summary>
    [Fact]
    public void OnlyInvitesAddressedToTheLocalUserMatch()
    {
        Assert.True(InvitationMapper.EventMatchesRecipient(Samples.Event("e", "participant.invited", payload: new { recipientUserId = "user-local" }), "user-local"));
        Assert.False(InvitationMapper.EventMatchesRecipient(Samples.Event("e", "participant.invited", payload: new { recipientUserId = "someone" }), "user-local"));
        Assert.False(InvitationMapper.EventMatchesRecipient(Samples.Event("e", "agent.question", payload: new { recipientUserId = "user-local" }), "user-local"));
    }
}

public sealed class InvitationDecisionCoordinatorTests
{
    /// <summary>
    /// Fake launcher that records every request. A test can hold it open on Gate to keep a decision
    /// in flight, or set Failure to make it throw. Thread ids count recorded requests, so the
    /// second launch returns thread-2.
    /// </summary>
    private sealed class Launcher : IInvitationTaskLauncher
    {
        public Exception? Failure { get; set; }
        public List<InvitationTaskLaunchRequest> Requests { get; } = [];
        public TaskCompletionSource? Gate { get; set; }

        public async ValueTask<InvitationTask> LaunchInvitationTaskAsync(InvitationTaskLaunchRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            // The request is recorded before the gate is awaited, so launches that have started
            // but not finished are already counted.
            if (Gate is not null) await Gate.Task;
            if (Failure is not null) throw Failure;
            return new InvitationTask("thread-" + Requests.Count, request.Name);
        }
    }

    private readonly Launcher _launcher = new();
    private readonly InMemoryAcceptedTaskOutbox _outbox = new();
    private readonly RecordingHandler _room;
    /// <summary>
    /// One-shot error response for the next room call. The handler swaps it out with
    /// Interlocked.Exchange, so only the first request after it is set receives it.
    /// </summary>
    private HttpResponseMessage? _nextError;

    public InvitationDecisionCoordinatorTests()
    {
        _room = new RecordingHandler((_, body) =>
        {
            if (Interlocked.Exchange(ref _nextError, null) is { } error) return error;
            // The echoed event type is read from the request body, so the returned event matches
            // the decision the coordinator sent.
            var type = body!.Contains("participant.joined") ? "participant.joined" : "participant.declined";
            return RecordingHandler.Json(new RoomEventResponse(Samples.Event("decision-" + _room!.Requests.Count, type)));
        });
    }

    private InvitationDecisionCoordinator Coordinator() =>
        new(new KnockApiClient(new HttpClient(_room), new Uri("https://knock.example"), "token"), _launcher, _outbox, "user-local");

    [Fact]
    public async Task AcceptAppendsJoinedWithTheNoteAndOpensTheTask()
    {
        // The note keeps its surrounding spaces in the body checked below, so an accept is
        // expected to send the note untrimmed.
        var result = await Coordinator().RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Accept, " Happy to help "));

        Assert.Equal("thread-1", result.Task!.ThreadId);
        var (request, body) = _room.Requests.Single();
        // The Idempotency-Key is derived from the invite event id alone, so repeating an accept
        // for the same invite sends the same key.
        Assert.Equal(InvitationDecisionCoordinator.StableIdempotencyKey("invite-1"), request.Headers.GetValues("Idempotency-Key").Single());
        Assert.Contains("\"acceptanceNote\":\" Happy to help \"", body);
        Assert.Contains("\"sourceEventId\":\"invite-1\"", body);
        Assert.Equal("Review the release plan", _launcher.Requests.Single().Name);
        // After a successful launch, the outbox still holds the invite's record, now marked as no
        // longer pending.
        Assert.False((await _outbox.GetAsync("invite-1"))!.IsPending);
    }

    [Fact]
    public async Task DeclineNeedsAReasonAndAppendsDeclined()
    {
        var coordinator = Coordinator();
        // A whitespace-only reason is rejected before any room request is made.
        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Decline, "  ")).AsTask());
        Assert.Empty(_room.Requests);

        var result = await coordinator.RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Decline, "Busy this week"));
        Assert.Equal("participant.declined", result.Event!.Type);
        Assert.Contains("\"declineReason\":\"Busy this week\"", _room.Requests.Single().Body);
        Assert.Empty(_launcher.Requests);
        // Once the invite is declined, the same coordinator refuses a later accept for it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Accept)).AsTask());
    }

    [Fact]
    public async Task ADifferentDecisionWhileOneIsInFlightIsRefused()
    {
        var coordinator = Coordinator();
        // Holding the gate keeps the first accept waiting inside the launcher, after its join has
        // been appended.
        _launcher.Gate = new TaskCompletionSource();
        var accepting = coordinator.RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Accept)).AsTask();

        // A conflicting decline throws at once while the accept is in flight, whereas a repeated
        // accept joins the accept already running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Decline, "No")).AsTask());
        var same = coordinator.RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Accept)).AsTask();
        _launcher.Gate.SetResult();
        // Both callers receive the same task object, and only one launch request was made.
        Assert.Same((await accepting).Task, (await same).Task);
        Assert.Single(_launcher.Requests);
    }

    [Fact]
    public async Task AClosedRoomMakesTheInvitationStaleAndLeavesNothingQueued()
    {
        // A 409 with room_terminal answers the join. The coordinator is expected to report the
        // invitation closed, drop the outbox record and skip the launch.
        _nextError = RecordingHandler.Json(new ApiErrorResponse(new ApiErrorBody("room_terminal", "Closed.")), HttpStatusCode.Conflict);
        var result = await Coordinator().RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Accept));

        Assert.True(result.InvitationClosed);
        Assert.Null(await _outbox.GetAsync("invite-1"));
        Assert.Empty(_launcher.Requests);
    }

    [Fact]
    public async Task AFailedLaunchStaysInTheOutboxAndIsRecoveredWithoutANewDecision()
    {
        var coordinator = Coordinator();
        // The launch fails after the join was appended. The record therefore stays pending, with
        // one attempt and the error text.
        _launcher.Failure = new InvalidOperationException("Codex is not running.");
        var failed = await coordinator.RespondAsync(Samples.Invitation(), new InvitationDecisionInput(InvitationDecision.Accept));

        Assert.Equal(("Codex is not running.", true), (failed.LaunchError, failed.LaunchReplayable));
        var queued = (await _outbox.GetAsync("invite-1"))!;
        Assert.Equal((true, 1, "Codex is not running."), (queued.IsPending, queued.LaunchAttempts, queued.LastError));

        _launcher.Failure = null;
        var recovered = new List<AcceptedTaskRecoveryResult>();
        // A fresh coordinator over the same outbox retries the pending record. Only one room
        // request exists afterwards, so recovery launches the task without appending another
        // decision.
        await foreach (var item in Coordinator().RetryPendingTasksAsync()) recovered.Add(item);

        Assert.Equal("thread-2", recovered.Single().Result.Task!.ThreadId);
        Assert.Single(_room.Requests);
        Assert.False((await _outbox.GetAsync("invite-1"))!.IsPending);
        // Retrying on the first coordinator returns thread-2 rather than thread-3, so it reuses
        // the recovered task instead of launching again.
        Assert.Equal("thread-2", (await coordinator.RetryTaskAsync(Samples.Invitation())).Task!.ThreadId);
    }
}
