/*
 * Provides test doubles and sample data. RecordingHandler captures each outgoing request together
 * with its body text and answers through a supplied delegate, which can be synchronous or
 * asynchronous. Samples builds RoomEvent and IncomingInvitation values from fixed fields.
 * FirstAsync takes the first element of an async sequence.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Knock.Windows.Contracts;

namespace Knock.Windows.Tests;

/// <summary>An in-process HTTP handler that records requests and answers from a delegate.</summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, string?, Task<HttpResponseMessage>> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    public RecordingHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> respond)
        : this((request, body) => Task.FromResult(respond(request, body)))
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before the delegate runs so both the recorded entry and the delegate
        // get the text; it is null when the request has no content.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        // WaitAsync lets cancellation abandon a delegate task that never completes.
        var response = await respond(request, body).WaitAsync(cancellationToken);
        return response;
    }

    /// <summary>
    /// Serializing with ContractJson.Options makes fake responses use the same JSON conventions as
    /// the contracts.
    /// </summary>
    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value, ContractJson.Options), Encoding.UTF8, "application/json") };
}

internal static class Samples
{
    public static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The sequence is passed for two constructor slots, and the key is derived from the id (for
    /// example "key-match"); the payload's top-level properties become the dictionary, each value
    /// cloned, and a null payload gives an empty dictionary.
    /// </summary>
    public static RoomEvent Event(string id, string type, string roomId = "room-1", string? target = null, object? payload = null, long sequence = 1) =>
        new(id, roomId, sequence, sequence, type, "1", "participant-remote", "user-remote", "human", target, null, "key-" + id,
            JsonSerializer.SerializeToElement(payload ?? new { }, ContractJson.Options).EnumerateObject()
                .ToDictionary(property => property.Name, property => property.Value.Clone()),
            Now, "device-remote", "signature");

    public static IncomingInvitation Invitation(string eventId = "invite-1") =>
        new("room-1", eventId, "Review the release plan", "Review the plan", new InvitationInviter("Ada"));
}

internal static class AsyncEnumerableExtensions
{
    /// <summary>
    /// Returns on the first element and stops enumerating; an empty sequence throws instead.
    /// </summary>
    public static async Task<T> FirstAsync<T>(this IAsyncEnumerable<T> source)
    {
        await foreach (var item in source) return item;
        throw new InvalidOperationException("The sequence is empty.");
    }
}
