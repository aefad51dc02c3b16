/*
 * Exercises KnockApiClient against a RecordingHandler that returns canned replies and records each
 * request with its body. On the request side, the tests check paths, segment escaping, auth and
 * device headers, idempotency keys and query strings. On the response side, they check bare and
 * wrapped room lists and the unwrapping of event envelopes. They also check how error bodies,
 * plain error statuses, malformed JSON and slow replies map to distinct exception types.
 */
using System.Net;
using System.Text.Json;
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;

namespace Knock.Windows.Tests;

public sealed class KnockApiClientTests
{
    private static readonly KnockUser User = new("user-1", "Ada", "ada", "ada@example.com", new Uri("https://knock.example/a.png"), Samples.Now);
    private static readonly KnockDevice Device = new("device-1", "user-1", "PC", DevicePlatform.Windows, "1.0", Samples.Now, Samples.Now);

    [Fact]
    public async Task RegistrationIsAnonymousAndLaterCallsCarryTheDeviceCredentials()
    {
        // Routes by path: the register endpoint returns a token, and every other path answers as
        // the current-device endpoint.
        var handler = new RecordingHandler((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/devices/register" => RecordingHandler.Json(new RegisterDeviceResponse(User, Device, "token-1", "1")),
            _ => RecordingHandler.Json(new CurrentDeviceResponse(User, Device, "1")),
        });
        var http = new HttpClient(handler);
        // The factory gets a base URI with an extra path and a null token. The later GET goes to
        // /api/devices/current at the root, so the extra path is not kept.
        var anonymous = new KnockApiClientFactory(http).Create(new Uri("https://knock.example/ignored/path"), null!);
        var registered = await anonymous.RegisterDeviceAsync(new RegisterDeviceRequest("Ada", "ada@example.com", "PC", DevicePlatform.Windows, "1.0", "key", "ABCD"));
        // The authenticated client is built from the registration result. Its token becomes the
        // Bearer credential and its device id becomes the X-Knock-Device-Id header.
        var client = new KnockApiClient(http, anonymous.BaseUri, registered.AccessToken, registered.Device.Id);
        var current = await client.GetCurrentDeviceAsync();

        Assert.Equal("device-1", current.Device.Id);
        var (register, body) = handler.Requests[0];
        Assert.Equal(HttpMethod.Post, register.Method);
        Assert.Null(register.Headers.Authorization);
        // The platform enum value is expected to be serialized as lowercase text.
        Assert.Contains("\"platform\":\"windows\"", body);
        Assert.Contains("\"inviteCode\":\"ABCD\"", body);
        var get = handler.Requests[1].Request;
        Assert.Equal("https://knock.example/api/devices/current", get.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer token-1", get.Headers.Authorization!.ToString());
        Assert.Equal("device-1", get.Headers.GetValues("X-Knock-Device-Id").Single());
        // The anonymous client holds no token, so an authenticated call through it throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.GetCurrentDeviceAsync().AsTask());
    }

    [Fact]
    public async Task AppendingAnEventSendsItsIdempotencyKeyAndUnwrapsTheEvent()
    {
        var handler = new RecordingHandler((_, _) => RecordingHandler.Json(new RoomEventResponse(Samples.Event("event-9", "participant.joined"))));
        var client = new KnockApiClient(new HttpClient(handler), new Uri("https://knock.example"), "token-1");
        // The room id contains a slash, which is expected to be percent-encoded as room%2F1 so
        // that it stays one path segment.
        var appended = await client.AppendEventAsync("room/1", new AppendEventInput("participant.joined", "human", "key-1", new Dictionary<string, JsonElement>()));

        Assert.Equal("event-9", appended.Id);
        var request = handler.Requests.Single().Request;
        Assert.Equal("/api/rooms/room%2F1/events", request.RequestUri!.AbsolutePath);
        Assert.Equal("key-1", request.Headers.GetValues("Idempotency-Key").Single());
    }

    [Fact]
    public async Task RoomsAreReadBareOrWrapped()
    {
        var room = new Room("room-1", "Goal", "open", "user-2", "1", Samples.Now, Samples.Now, null, new RoomLifecycle("invited", null, null, null, null), [], 1);
        // The first reply is a bare JSON array and the second a RoomsResponse wrapper. Both must
        // parse to the same single room.
        var responses = new Queue<object>([new[] { room }, new RoomsResponse([room])]);
        var client = new KnockApiClient(new HttpClient(new RecordingHandler((_, _) => RecordingHandler.Json(responses.Dequeue()))), new Uri("https://knock.example"), "t");

        Assert.Equal("room-1", (await client.ListRoomsAsync()).Single().Id);
        Assert.Equal("room-1", (await client.ListRoomsAsync()).Single().Id);
    }

    [Fact]
    public async Task ErrorsCarryTheServersCodeOrTheStatus()
    {
        // Three replies, dequeued in order: a JSON error body with 409, a plain-text 502, and a
        // 200 with broken JSON.
        var responses = new Queue<HttpResponseMessage>([
            RecordingHandler.Json(new ApiErrorResponse(new ApiErrorBody("room_expired", "The room expired.")), HttpStatusCode.Conflict),
            new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("upstream down") },
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{not json") },
        ]);
        var client = new KnockApiClient(new HttpClient(new RecordingHandler((_, _) => responses.Dequeue())), new Uri("https://knock.example"), "t");

        var expired = await Assert.ThrowsAsync<KnockApiException>(() => client.GetRoomAsync("room-1").AsTask());
        // The code comes from the server's error body, and a 409 counts as not transient.
        Assert.Equal(("room_expired", HttpStatusCode.Conflict, false), (expired.Code, expired.StatusCode, expired.IsTransient));
        var gateway = await Assert.ThrowsAsync<KnockApiException>(() => client.GetRoomAsync("room-1").AsTask());
        // With no JSON error body, the code falls back to http_error and the raw text becomes the
        // message; a 502 counts as transient.
        Assert.Equal(("http_error", "upstream down", true), (gateway.Code, gateway.Message, gateway.IsTransient));
        // A success status with unparseable JSON surfaces as KnockApiProtocolException.
        await Assert.ThrowsAsync<KnockApiProtocolException>(() => client.GetRoomAsync("room-1").AsTask());
    }

    [Fact]
    public async Task SlowResponsesTimeOut()
    {
        var handler = new RecordingHandler(async (_, _) =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            return new HttpResponseMessage(HttpStatusCode.OK);
        });
        // The handler waits ten seconds, far past the 50 ms request timeout, so the client must
        // give up on its own.
        var client = new KnockApiClient(new HttpClient(handler), new Uri("https://knock.example"), "t", requestTimeout: TimeSpan.FromMilliseconds(50));

        var timeout = await Assert.ThrowsAsync<KnockApiTimeoutException>(() => client.PollEventsAsync(0).AsTask());
        Assert.Equal(("request_timeout", true, TimeSpan.FromMilliseconds(50)), (timeout.Code, timeout.IsTransient, timeout.Timeout));
        // PollEventsAsync(0) is expected to ask for cursor 0 with a limit of 100.
        Assert.Equal("/api/events?cursor=0&limit=100", handler.Requests.Single().Request.RequestUri!.PathAndQuery);
    }
}
