// Stand-in for the Knock cloud: the routes of the HTTP API, the cloud /mcp tools and the control endpoints.
using System.Text.Json;
using System.Text.Json.Nodes;
using Knock.Windows.Contracts;

namespace Knock.Stubs.KnockCloud;

public static class KnockCloudEndpoints
{
    public static void Map(WebApplication app, KnockCloudState state)
    {
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (CloudException error)
            {
                context.Response.StatusCode = error.Status;
                await Write(context, new ApiErrorResponse(new ApiErrorBody(error.Code, error.Message)));
            }
        });

        Session Auth(HttpContext context) => state.Authenticate(context.Request.Headers.Authorization, context.Request.Headers["X-Knock-Device-Id"].FirstOrDefault());
        Uri BaseUri(HttpContext context) => new($"{context.Request.Scheme}://{context.Request.Host}/");
        UpdateCurrentUserResponse UserResponse(KnockUser user) => new(user, KnockCloudState.ProtocolVersion);

        app.MapPost("/api/devices/register", async context => await Write(context, state.Register((await Read<RegisterDeviceRequest>(context))!)));
        app.MapGet("/api/devices/current", context =>
        {
            var session = Auth(context);
            return Write(context, new CurrentDeviceResponse(session.User, session.Device, KnockCloudState.ProtocolVersion));
        });
        app.MapDelete("/api/devices/current", context =>
        {
            state.Revoke(Auth(context));
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return Task.CompletedTask;
        });
        app.MapMethods("/api/users/current", ["PATCH"], async context =>
        {
            var session = Auth(context);
            var request = (await Read<UpdateCurrentUserRequest>(context))!;
            if (string.IsNullOrWhiteSpace(request.Username) || request.Username.Length > 32)
            {
                throw new CloudException(422, "invalid_username", "Usernames have 1 to 32 characters.");
            }

            await Write(context, UserResponse(state.UpdateUser(session.User.Id, user => user with { Username = request.Username })));
        });
        app.MapPost("/api/users/current/avatar", async context =>
        {
            var session = Auth(context);
            using var content = new MemoryStream();
            await context.Request.Body.CopyToAsync(content);
            if (content.Length == 0 || context.Request.ContentType?.StartsWith("image/", StringComparison.Ordinal) != true)
            {
                throw new CloudException(415, "unsupported_image", "Upload a non-empty image.");
            }

            await Write(context, UserResponse(state.SetAvatar(session.User.Id, BaseUri(context), context.Request.ContentType, content.ToArray())));
        });
        app.MapDelete("/api/users/current/avatar", context =>
            Write(context, UserResponse(state.SetAvatar(Auth(context).User.Id, BaseUri(context), null, null))));
        app.MapGet("/avatars/{userId}", (string userId) =>
            state.Avatar(userId) is { } avatar ? Results.Bytes(avatar.Content, avatar.ContentType) : Results.NotFound());
        app.MapGet("/api/rooms", context => Write(context, new RoomsResponse(state.Rooms(Auth(context).User.Id))));
        app.MapGet("/api/rooms/{roomId}", (HttpContext context, string roomId) => Write(context, state.RoomDetail(roomId, Auth(context).User.Id)));
        app.MapPost("/api/rooms/{roomId}/events", async (HttpContext context, string roomId) =>
        {
            var session = Auth(context);
            var input = (await Read<AppendEventInput>(context))!;
            var key = context.Request.Headers["Idempotency-Key"].FirstOrDefault() ?? input.IdempotencyKey;
            await Write(context, new RoomEventResponse(state.Append(roomId, session.User.Id, session.Device.Id, input with { IdempotencyKey = key })));
        });
        app.MapGet("/api/events", (HttpContext context, long cursor, int? limit) =>
            Write(context, state.Poll(Auth(context).User.Id, cursor, Math.Clamp(limit ?? 100, 1, 1000))));
        app.MapPost("/api/events/ack", async context =>
        {
            var session = Auth(context);
            state.Acknowledge(session.User.Id, (await Read<AcknowledgeEventsRequest>(context))!.Cursor);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
        });
        app.MapPost("/api/realtime/token", context =>
        {
            var session = Auth(context);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var nonce = KnockCloudState.NewId("nonce");
            var capability = JsonSerializer.Serialize(new Dictionary<string, string[]> { [$"user:{session.User.Id}"] = ["subscribe"] });
            var mac = Convert.ToBase64String(System.Security.Cryptography.HMACSHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(session.Device.Id), System.Text.Encoding.UTF8.GetBytes($"{capability}\n{session.User.Id}\n{timestamp}\n{nonce}")));
            // The MAC here is keyed with the device id and covers only capability, client id,
            // timestamp and nonce under the fixed key name knock-stub, unlike Ably, which checks
            // an HMAC-SHA256 keyed with the API key secret over key name, ttl, capability, client
            // id, timestamp and nonce, so a real Ably endpoint would not accept this token
            // request.
            return Write(context, new AblyTokenRequest("knock-stub", 3_600_000, timestamp, capability, session.User.Id, nonce, mac));
        });
        app.MapPost("/mcp", context => McpAsync(context, state, Auth(context)));

        app.MapPost("/control/rooms", async context => await Write(context, state.CreateRoom(BaseUri(context), (await Read<CreateRoomRequest>(context))!)));
        app.MapPost("/control/rooms/{roomId}/events", async (HttpContext context, string roomId) =>
            await Write(context, new RoomEventResponse(state.AppendRemote(roomId, (await Read<RemoteEventRequest>(context))!))));
        app.MapPost("/control/rooms/{roomId}/expire", (HttpContext context, string roomId) => Write(context, new RoomEventResponse(state.Expire(roomId))));
        app.MapGet("/control/rooms/{roomId}", (HttpContext context, string roomId) => Write(context, state.RoomDetail(roomId, null)));
    }

    private static async Task McpAsync(HttpContext context, KnockCloudState state, Session session)
    {
        // A body that is not JSON throws here, and the middleware converts only CloudException
        // into a response, so the client gets a server error rather than the JSON-RPC parse error
        // -32700 that the standard defines.
        var request = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
        var id = request?["id"]?.DeepClone();
        var arguments = request?["params"]?["arguments"] as JsonObject ?? [];
        string? Argument(string name) => arguments[name]?.GetValue<string>();
        object? data = null;
        string? failure = null;
        switch (request?["method"]?.GetValue<string>() == "tools/call" ? request["params"]?["name"]?.GetValue<string>() : null)
        {
            case "knock_gateway_status":
                data = state.GatewayStatus(session);
                break;
            case "knock_ask_agent":
            case "knock_request_human_input":
                var asking = request!["params"]!["name"]!.GetValue<string>() == "knock_ask_agent";
                var roomId = Argument("roomId") ?? throw new CloudException(400, "invalid_arguments", "roomId is required.");
                var detail = state.RoomDetail(roomId, session.User.Id);
                var local = detail.Participants.First(p => p.UserId == session.User.Id && p.Kind == "agent");
                var target = detail.Participants.FirstOrDefault(p => p.Kind == (asking ? "agent" : "human")
                    && (Argument("targetSide") == "local" ? p.Side == local.Side : p.Side != local.Side));
                var payload = new Dictionary<string, JsonElement>
                {
                    [asking ? "question" : "prompt"] = JsonSerializer.SerializeToElement(Argument(asking ? "question" : "prompt") ?? string.Empty),
                };
                data = new
                {
                    @event = state.Append(roomId, session.User.Id, session.Device.Id, new AppendEventInput(
                        asking ? "agent.question" : "human_input.requested", "agent", KnockCloudState.NewId("idem"), payload, target?.Id, KnockCloudState.NewId("corr"))),
                };
                break;
            case "knock_wait_for_invitation":
            case "knock_wait_for_response":
                failure = "Waiting needs the local Knock realtime gateway: local Knock realtime gateway is required.";
                break;
            default:
                // Every method but tools/call lands here, including initialize, tools/list and
                // notifications, so this stub answers them with the JSON-RPC method-not-found
                // error, unlike an MCP server, which completes initialize, lists its tools and
                // sends no JSON-RPC reply to a notification.
                await Write(context, new { jsonrpc = "2.0", id, error = new { code = -32601, message = "Unknown Knock tool or method." } });
                return;
        }

        var structured = new { ok = failure is null, tool = request!["params"]!["name"]!.GetValue<string>(), data, error = failure };
        await Write(context, new
        {
            jsonrpc = "2.0",
            id,
            result = new
            {
                content = new[] { new { type = "text", text = failure ?? JsonSerializer.Serialize(structured, ContractJson.Options) } },
                structuredContent = structured,
                isError = failure is not null,
            },
        });
    }

    private static ValueTask<T?> Read<T>(HttpContext context) =>
        JsonSerializer.DeserializeAsync<T>(context.Request.Body, ContractJson.Options, context.RequestAborted);

    private static Task Write<T>(HttpContext context, T value) =>
        context.Response.WriteAsJsonAsync(value, ContractJson.Options, context.RequestAborted);
}
