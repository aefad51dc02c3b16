/*
 * Tests PollingEventPump over a KnockApiClient whose handler serves scripted pages. Pump builds a
 * pump starting at cursor 0 with three recording callbacks. Its consumer optionally runs a test
 * hook and then records event ids, its persist callback records cursors, and its status callback
 * records connection states. The tests cover the consume, persist and acknowledge order, skipping
 * an event already delivered, keeping the cursor when the consumer throws, bounded backoff after
 * failed polls, and an immediate poll on a realtime wake-up.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Transport;

namespace Knock.Windows.Tests;

public sealed class PollingEventPumpTests
{
    /// <summary>
    /// Wake-up source fed from an unbounded channel: a test writes a signal, and the pump's
    /// observer yields it.
    /// </summary>
    private sealed class Wakeup : IRealtimeWakeup
    {
        public Channel<RealtimeWakeSignal> Signals { get; } = Channel.CreateUnbounded<RealtimeWakeSignal>();

        public async IAsyncEnumerable<RealtimeWakeSignal> ObserveAsync(RealtimeAuthMetadata authentication, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var signal in Signals.Reader.ReadAllAsync(cancellationToken)) yield return signal;
        }
    }

    private readonly List<long> _persisted = [];
    private readonly List<string> _consumed = [];
    private readonly List<ConnectionState> _reports = [];

    private PollingEventPump Pump(RecordingHandler handler, Func<IReadOnlyList<RoomEvent>, ValueTask>? consume = null, PollingEventPumpOptions? options = null, IRealtimeWakeup? wakeup = null) =>
        new(new KnockApiClient(new HttpClient(handler), new Uri("https://knock.example"), "t"), 0,
            async (events, _) =>
            {
                // The hook runs before the ids are recorded, so a throwing hook leaves _consumed
                // unchanged.
                if (consume is not null) await consume(events);
                lock (_consumed) _consumed.AddRange(events.Select(e => e.Id));
            },
            (cursor, _) => { _persisted.Add(cursor); return ValueTask.CompletedTask; },
            state => { lock (_reports) _reports.Add(state); },
            options, wakeup);

    /// <summary>
    /// Answers acknowledgements with 204 and poll requests with the pages in order. Once the pages
    /// run out, it repeats the last one.
    /// </summary>
    private static RecordingHandler Pages(params PollEventsResponse[] pages)
    {
        var index = 0;
        return new RecordingHandler((request, _) => request.RequestUri!.AbsolutePath == "/api/events/ack"
            ? new HttpResponseMessage(HttpStatusCode.NoContent)
            : RecordingHandler.Json(pages[Math.Min(index++, pages.Length - 1)]));
    }

    [Fact]
    public async Task PagesAreConsumedOnceThenPersistedAndAcknowledged()
    {
        // Page one ends at cursor 2 with more to come. Page two repeats b, adds c, ends at cursor
        // 3 and hints 500 ms before the next poll.
        var handler = Pages(
            new PollEventsResponse([Samples.Event("a", "x", sequence: 1), Samples.Event("b", "x", sequence: 2)], 2, true, 0),
            new PollEventsResponse([Samples.Event("b", "x", sequence: 2), Samples.Event("c", "x", sequence: 3)], 3, false, 500));
        var pump = Pump(handler);

        Assert.True((await pump.PollOnceAsync()).HasMore);
        var (hasMore, next) = await pump.PollOnceAsync();

        Assert.Equal((false, TimeSpan.FromMilliseconds(500)), (hasMore, next));
        // Both pages hold b, but it is passed to the consumer only once.
        Assert.Equal(["a", "b", "c"], _consumed);
        Assert.Equal([2L, 3L], _persisted);
        // Each poll is followed by an acknowledgement, and the second poll starts from the
        // persisted cursor 2.
        Assert.Equal(["/api/events?cursor=0&limit=100", "/api/events/ack", "/api/events?cursor=2&limit=100", "/api/events/ack"],
            handler.Requests.Select(r => r.Request.RequestUri!.PathAndQuery));
        Assert.Equal((ConnectionMode.Polling, true, 3L), (_reports[^1].Mode, _reports[^1].Connected, _reports[^1].Cursor));
    }

    [Fact]
    public async Task AFailedConsumerKeepsTheCursorAndTheEventsComeAgain()
    {
        var handler = Pages(new PollEventsResponse([Samples.Event("a", "x")], 1, false, 0));
        var fail = true;
        var pump = Pump(handler, _ => fail ? throw new IOException("disk full") : ValueTask.CompletedTask);

        // The consumer throws, so the cursor stays at 0 and nothing is persisted. The next poll
        // asks for cursor 0 again and delivers a.
        await Assert.ThrowsAsync<IOException>(() => pump.PollOnceAsync().AsTask());
        Assert.Equal(0, pump.Cursor);
        Assert.Empty(_persisted);
        fail = false;
        await pump.PollOnceAsync();

        Assert.Equal(["a"], _consumed);
        Assert.Equal(1, pump.Cursor);
        Assert.Equal("/api/events?cursor=0&limit=100", handler.Requests[1].Request.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task FailuresBackOffUpToTheMaximumAndReportOffline()
    {
        var times = new List<DateTime>();
        var handler = new RecordingHandler((_, _) =>
        {
            lock (times) times.Add(DateTime.UtcNow);
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        });
        // Error delays range from 5 to 10 ms. The pump is disposed at the end of the block, after
        // 1.5 s of failing polls.
        await using (var pump = Pump(handler, options: new PollingEventPumpOptions(MinimumErrorDelay: TimeSpan.FromMilliseconds(5), MaximumErrorDelay: TimeSpan.FromMilliseconds(10))))
        {
            pump.Start();
            await Task.Delay(1500);
        }

        // Without a ceiling the delays 5, 10, 20, 40 ... ms allow about nine polls in 1.5 s.
        Assert.True(times.Count >= 20, $"{times.Count} polls");
        // The first retry must wait at least the 5 ms minimum, allowing 1 ms of timer slack.
        Assert.True(times[1] - times[0] >= TimeSpan.FromMilliseconds(4));
        // An average gap of at least 8 ms shows the delays grow to near the 10 ms ceiling rather
        // than staying at the minimum.
        Assert.True((times[^1] - times[0]) / (times.Count - 1) >= TimeSpan.FromMilliseconds(8));
        // Every report during the outage is offline, disconnected and at cursor 0, and the first
        // report already carries an error.
        Assert.All(_reports, report => Assert.Equal((ConnectionMode.Offline, false, 0L), (report.Mode, report.Connected, report.Cursor)));
        Assert.NotNull(_reports[0].Error);
    }

    [Fact]
    public async Task ARealtimeWakeUpPollsAtOnce()
    {
        // The page asks for a 60 s wait, so a second request within 5 s can only come from the
        // wake-up.
        var handler = Pages(new PollEventsResponse([], 0, false, 60_000));
        var wakeup = new Wakeup();
        await using var pump = Pump(handler, wakeup: wakeup);
        pump.Start();
        await Eventually.WaitAsync(() => Task.FromResult(handler.Requests.Count), count => count == 1);

        wakeup.Signals.Writer.TryWrite(new RealtimeWakeSignal(DateTimeOffset.UtcNow));
        await Eventually.WaitAsync(() => Task.FromResult(handler.Requests.Count), count => count == 2, seconds: 5);
    }
}
