/*
 * Poll result with a batch of events, cursor, has-more flag and suggested poll delay.
 */
namespace Knock.Windows.Contracts;

public sealed record PollEventsResponse(
    IReadOnlyList<RoomEvent> Events,
    long Cursor,
    bool HasMore,
    int SuggestedPollMs);
