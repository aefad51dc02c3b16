/*
 * Tests how RealtimeEventInbox hands published events to a prepared watch and settles the
 * publication. PrepareAsync is started before PublishAsync so that a waiter exists when the events
 * arrive. The publish task stays pending until the claim is committed or released. A commit
 * completes it with the claimed ids. A release faults it and leaves the events to be offered
 * again. Events published with no waiter produce an empty consumed set and are not kept for later
 * watches.
 */
using Knock.Windows.App.Composition;

namespace Knock.Windows.Tests;

public sealed class RealtimeEventInboxTests
{
    private readonly RealtimeEventInbox _inbox = new();

    /// <summary>
    /// The request watches room-1 past sequence 1 for question.answered, with room.completed as the
    /// interrupting type, and matches on the correlation id; the 10 second default keeps waits
    /// bounded, while the 20 ms variants are used to observe that nothing is pending.
    /// </summary>
    private static McpRealtimeWatchRequest Watch(string? correlationId = "corr-1", TimeSpan? timeout = null) =>
        new("room-1", 1, new HashSet<string>(["question.answered"]), new HashSet<string>(["room.completed"]), correlationId, timeout ?? TimeSpan.FromSeconds(10));

    [Fact]
    public async Task AWaiterClaimsOnlyMatchingEventsAndACommitSettlesThePublication()
    {
        var waiting = _inbox.PrepareAsync(Watch());
        var publishing = _inbox.PublishAsync([
            Samples.Event("match", "question.answered", sequence: 2) with { CorrelationId = "corr-1" },
            Samples.Event("other-correlation", "question.answered", sequence: 3) with { CorrelationId = "corr-2" },
            Samples.Event("old", "question.answered", sequence: 1) with { CorrelationId = "corr-1" },
            Samples.Event("other-room", "question.answered", roomId: "room-2", sequence: 4) with { CorrelationId = "corr-1" },
            Samples.Event("interrupt", "room.completed", sequence: 5),
        ]);

        // From five events only two are claimed: other-correlation has corr-2, old has sequence 1
        // (not past the watch's 1), and other-room is in room-2, while interrupt qualifies by its
        // room.completed type despite having no correlation id.
        var claim = await waiting;
        Assert.Equal(["match", "interrupt"], claim.Events.Select(e => e.Id));
        // The publication cannot finish until the claim is settled.
        Assert.False(publishing.IsCompleted);
        _inbox.Commit(claim);
        Assert.Equal(new HashSet<string>(["match", "interrupt"]), await publishing);
        // After the commit nothing remains, so a short watch times out and yields the shared Empty
        // instance.
        Assert.Same(RealtimeEventClaim.Empty, await _inbox.PrepareAsync(Watch(timeout: TimeSpan.FromMilliseconds(20))));
    }

    [Fact]
    public async Task AReleasedClaimFailsThePublicationAndTheEventsAreOfferedAgain()
    {
        var waiting = _inbox.PrepareAsync(Watch());
        var publishing = _inbox.PublishAsync([Samples.Event("match", "question.answered", sequence: 2) with { CorrelationId = "corr-1" }]);
        var claim = await waiting;

        _inbox.Release(claim);

        // Releasing faults the waiting publisher instead of returning ids.
        await Assert.ThrowsAsync<RealtimeClaimReleasedException>(() => publishing);
        Assert.Equal("match", (await _inbox.PrepareAsync(Watch())).Events.Single().Id);
    }

    [Fact]
    public async Task EventsNobodyWaitsForGoToTheVisibleTask()
    {
        // With no prepared watch, the returned set is empty and the event is not retained for the
        // watch that follows.
        var consumed = await _inbox.PublishAsync([Samples.Event("match", "question.answered", sequence: 2) with { CorrelationId = "corr-1" }]);

        Assert.Empty(consumed);
        Assert.Same(RealtimeEventClaim.Empty, await _inbox.PrepareAsync(Watch(timeout: TimeSpan.FromMilliseconds(20))));
    }
}
