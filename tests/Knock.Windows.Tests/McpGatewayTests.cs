/*
 * Drives the local MCP proxy end to end. Each test starts a fresh cloud host, creates a room
 * inviting a user, and registers a device with that room's invite code. It then starts
 * LocalMcpProxy with the device's token and id. CallAsync sends JSON-RPC tools/call messages to
 * the proxy over HTTP, with an optional hook to alter the request first. The tests cover origin
 * and host checks, the gateway status tool, the follow-up wait returned by an ask, and a wait
 * answered locally when events are published to the proxy.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Knock.Windows.App.Composition;
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Runtime;

namespace Knock.Windows.Tests;

/// <summary>
/// Membership in this xUnit collection keeps these tests from running in parallel with others in
/// the same collection.
/// </summary>
[Collection(AppHostCollection.Name)]
public sealed class McpGatewayTests : IAsyncLifetime
{
    /// <summary>
    /// The proxy is started without a port here, and this client targets a fixed loopback port
    /// directly.
    /// </summary>
    private readonly HttpClient _client = new() { BaseAddress = new Uri("http://127.0.0.1:47771/") };
    private KnockCloudHost _cloud = null!;
    private LocalMcpProxy _proxy = null!;
    private RegisterDeviceResponse _device = null!;
    private string _roomId = null!;

    public async Task InitializeAsync()
    {
        _cloud = await KnockCloudHost.StartAsync();
        var room = await _cloud.InviteAsync("ada@example.com", "Plan the launch");
        _roomId = room.RoomId;
        // Registration uses the invite code returned with the room just created.
        _device = await new KnockApiClient(new HttpClient(), _cloud.BaseUri).RegisterDeviceAsync(
            new RegisterDeviceRequest("Ada", "ada@example.com", "PC", DevicePlatform.Windows, "1.0", "key", room.InviteCode));
        _proxy = new LocalMcpProxy(new HttpClient());
        await _proxy.StartAsync(new McpRuntimeConnection(_cloud.BaseUri, _device.AccessToken, _device.Device.Id));
    }

    public async Task DisposeAsync()
    {
        await _proxy.DisposeAsync();
        await _cloud.DisposeAsync();
        _client.Dispose();
    }

    /// <summary>
    /// Sends one JSON-RPC 2.0 tools/call with a fixed id. Arguments are serialized and reparsed
    /// into a JsonNode so that anonymous objects can be embedded. The body is parsed on every
    /// status, because refusals carry an error.code.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonNode? Body)> CallAsync(string tool, object arguments, Action<HttpRequestMessage>? change = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "mcp")
        {
            Content = new StringContent(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "tools/call",
                ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(arguments)) },
            }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        change?.Invoke(request);
        using var response = await _client.SendAsync(request);
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task HealthAnswersAndBrowserOrForeignRequestsAreRefused()
    {
        Assert.Contains("\"ready\":true", await _client.GetStringAsync("health"));
        // A cross-site Origin header alone is enough for health to answer 403.
        using var foreignHealth = new HttpRequestMessage(HttpMethod.Get, "health") { Headers = { { "Origin", "https://evil.example" } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.SendAsync(foreignHealth)).StatusCode);

        // Even a loopback Origin on another port is refused with invalid_origin, so a request
        // carrying an Origin header is not served.
        var browser = await CallAsync("knock_gateway_status", new { }, request => request.Headers.Add("Origin", "http://127.0.0.1:3000"));
        Assert.Equal((HttpStatusCode.Forbidden, "invalid_origin"), (browser.Status, browser.Body!["error"]!["code"]!.GetValue<string>()));
        // A Host header that does not name loopback is refused with invalid_host, even though the
        // connection itself is local.
        var rebound = await CallAsync("knock_gateway_status", new { }, request => request.Headers.Host = "knock.example");
        Assert.Equal((HttpStatusCode.Forbidden, "invalid_host"), (rebound.Status, rebound.Body!["error"]!["code"]!.GetValue<string>()));
        // OPTIONS answers 405, so no preflight request is served.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "mcp"))).StatusCode);
    }

    [Fact]
    public async Task ToolCallsReachTheCloudWithThisDevicesCredentialsAndTheStatusIsPatched()
    {
        // The caller sets its own Bearer token, yet the status reports this device's id.
        var (status, body) = await CallAsync("knock_gateway_status", new { },
            request => request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "client-token"));

        Assert.Equal(HttpStatusCode.OK, status);
        var data = body!["result"]!["structuredContent"]!["data"]!;
        Assert.Equal(_device.Device.Id, data["deviceId"]!.GetValue<string>());
        Assert.True(data["ready"]!.GetValue<bool>());
        // The status is expected to be patched: the realtime inbox reads gateway-realtime, there
        // is no nativeInbox field, and the text content names the same kind.
        Assert.Equal("gateway-realtime", data["realtimeInbox"]!["kind"]!.GetValue<string>());
        Assert.Null(data["nativeInbox"]);
        Assert.Contains("gateway-realtime", body["result"]!["content"]![0]!["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task AskingTheOtherAgentAddsTheWaitForItsResponse()
    {
        // The returned responseWait is a ready-made call to knock_wait_for_response. It carries
        // the ask's correlation id, and its room sequence as afterSequence.
        var (_, body) = await CallAsync("knock_ask_agent", new { roomId = _roomId, question = "Which branch?" });

        var data = body!["result"]!["structuredContent"]!["data"]!;
        var correlationId = data["event"]!["correlationId"]!.GetValue<string>();
        Assert.Equal("knock_wait_for_response", data["responseWait"]!["tool"]!.GetValue<string>());
        Assert.Equal(correlationId, data["responseWait"]!["arguments"]!["correlationId"]!.GetValue<string>());
        Assert.Equal(data["event"]!["roomSequence"]!.GetValue<long>(), data["responseWait"]!["arguments"]!["afterSequence"]!.GetValue<long>());
    }

    [Fact]
    public async Task AResponseWaitIsAnsweredLocallyFromAPublishedEvent()
    {
        var waiting = CallAsync("knock_wait_for_response", new { roomId = _roomId, correlationId = "corr-9", afterSequence = 1 });
        // The test waits until the proxy counts one realtime waiter before publishing, so the
        // answer cannot arrive before the wait exists.
        await Eventually.WaitAsync(() => Task.FromResult(_proxy.RegisteredRealtimeWaiterCount), count => count == 1);

        var answer = Samples.Event("answer-1", "question.answered", _roomId, sequence: 2) with { CorrelationId = "corr-9" };
        // Only the event with the awaited correlation id is reported as consumed; the other event
        // of the same type is not.
        var consumed = await _proxy.PublishEventsAsync([answer, Samples.Event("other", "question.answered", _roomId, sequence: 3)]);
        var (_, body) = await waiting;

        Assert.Equal(["answer-1"], consumed);
        var data = body!["result"]!["structuredContent"]!["data"]!;
        Assert.Equal(("active", true, "answer-1"), (data["outcome"]!.GetValue<string>(), data["responses"]!.GetValue<bool>(), data["events"]![0]!["id"]!.GetValue<string>()));
        // The reply also carries nextWait with the same correlation id, so the caller can keep
        // waiting for further responses.
        Assert.Equal("corr-9", data["nextWait"]!["arguments"]!["correlationId"]!.GetValue<string>());
    }
}
