using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;

namespace Knock.Windows.Infrastructure.Transport;

/// <summary>
/// Polls the Knock event log from a durable cursor, hands each new page to its consumer, then persists and
/// acknowledges the cursor. Failures keep the cursor and back off; a realtime wake-up polls at once.
/// </summary>
public sealed class PollingEventPump : IAsyncDisposable
{
    private readonly IKnockApiClient _api;
    private readonly ConsumeRemoteEvents _consume;
    private readonly PersistEventCursor _persist;
    private readonly Action<ConnectionState> _report;
    private readonly PollingEventPumpOptions _options;
    private readonly IRealtimeWakeup _wakeup;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Bounded duplicate filter: ids are kept in FIFO order up to MaximumSeenEventIds. An evicted
    /// id can be delivered again.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenOrder = new();
    /// <summary>
    /// With a maximum count of 1, any number of wake-ups during one wait collapse into a single
    /// early poll.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _stop = new();
    private Task _running = Task.CompletedTask;
    private long _cursor;

    public PollingEventPump(
        IKnockApiClient api,
        long cursor,
        ConsumeRemoteEvents consume,
        PersistEventCursor persist,
        Action<ConnectionState> report,
        PollingEventPumpOptions? options = null,
        IRealtimeWakeup? wakeup = null,
        TimeProvider? timeProvider = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        ArgumentOutOfRangeException.ThrowIfNegative(cursor);
        _cursor = cursor;
        _consume = consume ?? throw new ArgumentNullException(nameof(consume));
        _persist = persist ?? throw new ArgumentNullException(nameof(persist));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _options = options ?? new PollingEventPumpOptions();
        _options.Validate();
        _wakeup = wakeup ?? new NoRealtimeWakeup();
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public long Cursor => Interlocked.Read(ref _cursor);

    public void Start()
    {
        _running = Task.WhenAll(
            Task.Run(() => RunAsync(_stop.Token)),
            Task.Run(() => ObserveWakeupsAsync(_stop.Token)));
    }

    /// <summary>Polls one page; answers whether more pages are waiting and the delay the server suggests.</summary>
    public async ValueTask<(bool HasMore, TimeSpan NextPoll)> PollOnceAsync(CancellationToken cancellationToken = default)
    {
        var cursor = Cursor;
        var page = await _api.PollEventsAsync(cursor, _options.PageSize, cancellationToken).ConfigureAwait(false);
        // A page can repeat after a failed persist or acknowledge; events already consumed are
        // skipped.
        var fresh = page.Events.Where(roomEvent => !_seen.Contains(roomEvent.Id)).ToList();
        if (fresh.Count > 0)
        {
            // Ids are remembered only after the consumer succeeds, so a throwing consumer sees the
            // same events on the next poll.
            await _consume(fresh, cancellationToken).ConfigureAwait(false);
            foreach (var roomEvent in fresh)
            {
                Remember(roomEvent.Id);
            }
        }

        // Order: persist, then acknowledge, then advance the in-memory cursor. A failure at any
        // step leaves the cursor unchanged, and the page is fetched again.
        if (page.Cursor != cursor)
        {
            await _persist(page.Cursor, cancellationToken).ConfigureAwait(false);
            await _api.AcknowledgeEventsAsync(page.Cursor, cancellationToken).ConfigureAwait(false);
            Interlocked.Exchange(ref _cursor, page.Cursor);
        }

        // HasMore polls again at once. A suggestion of zero or less falls back to the configured
        // default.
        var nextPoll = page.HasMore
            ? TimeSpan.Zero
            : page.SuggestedPollMs > 0 ? TimeSpan.FromMilliseconds(page.SuggestedPollMs) : _options.EffectiveDefaultPollInterval;
        _report(new ConnectionState(ConnectionMode.Polling, true, Cursor, (int)nextPoll.TotalMilliseconds, _timeProvider.GetUtcNow()));
        return (page.HasMore, nextPoll);
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns without touching the already disposed sources.
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        _stop.Cancel();
        try
        {
            await _running.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _stop.Dispose();
        _wake.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Error backoff doubles up to the maximum and resets after any success. With a 1 s minimum
        // and an 8 s maximum: 1, 2, 4, 8, 8 s.
        var errorDelay = _options.EffectiveMinimumErrorDelay;
        while (!cancellationToken.IsCancellationRequested)
        {
            TimeSpan delay;
            try
            {
                var (hasMore, nextPoll) = await PollOnceAsync(cancellationToken).ConfigureAwait(false);
                errorDelay = _options.EffectiveMinimumErrorDelay;
                if (hasMore)
                {
                    continue;
                }

                delay = nextPoll;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                _report(ConnectionState.Offline(Cursor, exception.Message));
                delay = errorDelay;
                errorDelay = NextErrorDelay(errorDelay, _options);
            }

            // Returns early on a wake-up. Whether the wait timed out does not matter.
            await _wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    internal static TimeSpan NextErrorDelay(TimeSpan current, PollingEventPumpOptions options) =>
        TimeSpan.FromTicks(Math.Min(current.Ticks * 2, options.EffectiveMaximumErrorDelay.Ticks));

    private async Task ObserveWakeupsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var _ in _wakeup.ObserveAsync(_api.GetRealtimeAuthMetadata(), cancellationToken).ConfigureAwait(false))
            {
                // Releasing past the maximum count of 1 would throw, so a wake-up is added only
                // when none is pending.
                if (_wake.CurrentCount == 0)
                {
                    _wake.Release();
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Without realtime wake-ups the pump keeps polling on its own schedule.
        }
    }

    private void Remember(string eventId)
    {
        if (!_seen.Add(eventId))
        {
            return;
        }

        _seenOrder.Enqueue(eventId);
        while (_seenOrder.Count > _options.MaximumSeenEventIds)
        {
            _seen.Remove(_seenOrder.Dequeue());
        }
    }
}
