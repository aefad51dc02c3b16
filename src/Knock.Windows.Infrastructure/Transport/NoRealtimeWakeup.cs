/*
 * Provides a realtime wakeup stream that never yields a signal and ends only when its cancellation
 * token fires.
 */
using System.Runtime.CompilerServices;
using Knock.Windows.Infrastructure.Api;

namespace Knock.Windows.Infrastructure.Transport;

public sealed record RealtimeWakeSignal(DateTimeOffset ReceivedAt);

public sealed class NoRealtimeWakeup : IRealtimeWakeup
{
    public async IAsyncEnumerable<RealtimeWakeSignal> ObserveAsync(
        RealtimeAuthMetadata authentication,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because the method is an async iterator, this check runs on the first MoveNextAsync, not
        // when ObserveAsync is called.
        ArgumentNullException.ThrowIfNull(authentication);
        // With the default token this wait never completes, and cancellation makes Task.Delay
        // throw, so enumeration ends with an exception.
        await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
        yield break;
    }
}
