/*
 * Fans values out to async subscribers, each with its own one-slot channel. A subscriber first
 * gets the snapshot from the current delegate, then what Publish writes while it listens. Complete
 * runs once: it ends every open stream, later Publish calls are ignored, and new observers get an
 * empty sequence.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Knock.Windows.Infrastructure.Runtime;

internal sealed class BroadcastHub<T>(Func<T> current)
{
    private readonly Func<T> _current = current ?? throw new ArgumentNullException(nameof(current));
    private readonly ConcurrentDictionary<Guid, Channel<BroadcastValue<T>>> _subscribers = new();
    private int _completed;

    public async IAsyncEnumerable<T> ObserveAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();
        // One slot with DropOldest keeps Publish from blocking; a slow reader only sees the newest
        // value, so publishing A, B, C while it is busy delivers C.
        var channel = Channel.CreateBounded<BroadcastValue<T>>(new BoundedChannelOptions(1)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });

        if (Volatile.Read(ref _completed) != 0 || !_subscribers.TryAdd(id, channel))
        {
            yield break;
        }

        try
        {
            if (Volatile.Read(ref _completed) != 0)
            {
                // Complete ran between the check above and the add, so it may not have completed this channel.
                yield break;
            }

            // Seeds the stream so the reader starts with a value even if nothing is ever
            // published.
            channel.Writer.TryWrite(new BroadcastValue<T>(_current()));
            await foreach (var value in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return value.Value;
            }
        }
        finally
        {
            // Complete may have cleared the entry already; removing it here stops Publish writing
            // to an abandoned channel.
            if (_subscribers.TryRemove(id, out var removed))
            {
                removed.Writer.TryComplete();
            }
        }
    }

    public void Publish(T value)
    {
        if (Volatile.Read(ref _completed) != 0)
        {
            return;
        }

        var wrapped = new BroadcastValue<T>(value);
        foreach (var subscriber in _subscribers.Values)
        {
            _ = subscriber.Writer.TryWrite(wrapped);
        }
    }

    public void Complete()
    {
        // Exchange lets one caller run the completion; later calls return at once.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;
        }

        foreach (var subscriber in _subscribers.Values)
        {
            _ = subscriber.Writer.TryComplete();
        }

        _subscribers.Clear();
    }

    private sealed record BroadcastValue<TValue>(TValue Value);
}
