/*
 * Declares delegates for passing room events to a consumer and saving an event cursor, plus a
 * wakeup source that streams signals using realtime authentication metadata.
 */
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;

namespace Knock.Windows.Infrastructure.Transport;

public delegate ValueTask ConsumeRemoteEvents(
    IReadOnlyList<RoomEvent> events,
    CancellationToken cancellationToken);

public delegate ValueTask PersistEventCursor(long cursor, CancellationToken cancellationToken);

public interface IRealtimeWakeup
{
    IAsyncEnumerable<RealtimeWakeSignal> ObserveAsync(
        RealtimeAuthMetadata authentication,
        CancellationToken cancellationToken = default);
}
