/*
 * Keeps a per-room set of consumed event ids, shared across threads behind one lock. Remember adds
 * only those given events whose id is in the consumed set, grouped by room id; Contains checks one
 * room and id pair, and Forget removes it, dropping the room once its set is empty.
 */
using Knock.Windows.Contracts;

namespace Knock.Windows.App.Composition;

internal sealed class McpConsumedEventLedger
{
    private readonly object _gate = new();
    private readonly Dictionary<string, HashSet<string>> _eventIdsByRoom = new(StringComparer.Ordinal);

    public void Remember(IEnumerable<RoomEvent> events, IReadOnlySet<string> consumedEventIds)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(consumedEventIds);
        // An empty consumed set would add nothing, so returning early skips taking the lock.
        if (consumedEventIds.Count == 0) return;

        lock (_gate)
        {
            // Room ids and event ids are compared ordinally, so matching is case-sensitive, and
            // duplicate ids collapse into one set entry.
            foreach (var group in events
                .Where(roomEvent => consumedEventIds.Contains(roomEvent.Id))
                .GroupBy(roomEvent => roomEvent.RoomId, StringComparer.Ordinal))
            {
                if (!_eventIdsByRoom.TryGetValue(group.Key, out var eventIds))
                {
                    eventIds = new HashSet<string>(StringComparer.Ordinal);
                    _eventIdsByRoom[group.Key] = eventIds;
                }
                eventIds.UnionWith(group.Select(roomEvent => roomEvent.Id));
            }
        }
    }

    public bool Contains(string roomId, string eventId)
    {
        lock (_gate)
        {
            return _eventIdsByRoom.TryGetValue(roomId, out var eventIds) && eventIds.Contains(eventId);
        }
    }

    public void Forget(string roomId, string eventId)
    {
        lock (_gate)
        {
            if (!_eventIdsByRoom.TryGetValue(roomId, out var eventIds)) return;
            eventIds.Remove(eventId);
            if (eventIds.Count == 0) _eventIdsByRoom.Remove(roomId);
        }
    }
}
