/*
 * Runs an in-process Kestrel server on the IPv4 loopback address. It relays MCP JSON-RPC traffic
 * from local non-browser clients to the cloud `/mcp` endpoint, replacing client credentials with
 * the current connection's bearer token and device id. `StartAsync` and `StopAsync` are serialized
 * by a semaphore. They install or clear the shared `_connection`, which request handlers snapshot
 * under a separate lock, so a connection can be swapped while requests are in flight. Most
 * requests are streamed straight through. Five tool calls are buffered instead: their cloud
 * replies are patched, or answered locally from room events fed in through `PublishEventsAsync`,
 * when the cloud says it needs the local gateway.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Knock.Windows.App.Composition;

/// <summary>
/// The `HttpClient` is supplied by the caller and is not disposed here. `DisposeAsync` only stops
/// the server, resets the inbox and disposes the semaphore.
/// </summary>
internal sealed class LocalMcpProxy(HttpClient httpClient) : IAsyncDisposable
{
    /// <summary>
    /// Kestrel binds this fixed port on loopback, and `Endpoint` is the matching URL that local MCP
    /// clients are pointed at.
    /// </summary>
    public const int Port = 47771;
    public static readonly Uri Endpoint = new($"http://127.0.0.1:{Port}/mcp");
    /// <summary>
    /// The 1 MiB request limit is enforced three times: by Kestrel's `MaxRequestBodySize`, by the
    /// declared Content-Length check in `ProxyAsync`, and by counting bytes in
    /// `ReadBoundedBodyAsync` for bodies without a length.
    /// </summary>
    private const int MaximumBodyBytes = 1024 * 1024;
    /// <summary>
    /// Buffered cloud replies larger than 16 MiB make `BufferResponseAsync` throw
    /// `InvalidDataException`, which `ProxyCloudBufferedAsync` turns into a 502 JSON error.
    /// </summary>
    private const int MaximumBufferedResponseBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Both timeouts go into the watch request handed to the inbox. The invitation timeout is also
    /// added to the call's start time to report the deadline returned to the client.
    /// </summary>
    private static readonly TimeSpan InvitationWaitTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ResponseWaitTimeout = TimeSpan.FromMinutes(4);
    /// <summary>
    /// These headers describe only a single connection, so they are dropped in both directions,
    /// along with any header named inside a Connection header.
    /// </summary>
    private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization",
        "Proxy-Connection", "TE", "Trailer", "Transfer-Encoding", "Upgrade",
    };
    /// <summary>
    /// Client-supplied credentials are never forwarded; `CreateUpstreamRequest` substitutes the
    /// values from the current connection.
    /// </summary>
    private static readonly HashSet<string> CredentialBoundaryHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "X-Knock-Device-Id",
    };

    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// `_gate` serializes start and stop, which await. `_connectionGate` is a plain lock so request
    /// handlers can read `_connection` cheaply without waiting on a start or stop in progress.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _connectionGate = new();
    /// <summary>
    /// Shared between `PublishEventsAsync`, which feeds room events in, and
    /// `HandleBufferedToolCallAsync`, which claims them for local wait results.
    /// </summary>
    private readonly RealtimeEventInbox _realtimeInbox = new();
    private WebApplication? _application;
    private McpRuntimeConnection? _connection;
    private bool _disposed;

    /// <summary>
    /// A second call while the server is already running only replaces the connection, for example
    /// with a new access token, and returns without rebuilding the web application.
    /// </summary>
    public async Task StartAsync(McpRuntimeConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_connectionGate)
            {
                // The connection is stored before the early return so that a restart-free
                // credential update takes effect for the very next request.
                _connection = connection;
            }

            if (_application is not null)
            {
                return;
            }

            // No command-line args and a fixed Production environment keep host configuration
            // independent of the process. The logging providers are cleared just below so the
            // embedded server writes no logs.
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(LocalMcpProxy).Assembly.FullName,
                Args = [],
                EnvironmentName = Environments.Production,
            });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.Limits.MaxRequestBodySize = MaximumBodyBytes;
                // Binding only `IPAddress.Loopback` means the port is never reachable from other
                // machines. The per-request loopback check is a second layer on top of this.
                options.Listen(IPAddress.Loopback, Port);
            });
            builder.Services.ConfigureHttpJsonOptions(options =>
            {
                options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            });

            var application = builder.Build();
            application.MapGet("/health", HealthAsync);
            // GET, POST and DELETE on `/mcp` go through the proxy. OPTIONS is routed separately so
            // a browser preflight receives a 405 and never reaches the cloud.
            application.MapMethods("/mcp", ["GET", "POST", "DELETE"], ProxyAsync);
            application.MapMethods("/mcp", ["OPTIONS"], RejectPreflightAsync);
            // If Kestrel fails to start, for example because the port is taken, the half-built
            // application is disposed and `_application` stays null, so a later `StartAsync`
            // builds a fresh one.
            try
            {
                await application.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await application.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            // Set only after a successful start, which is what the `_application` null check above
            // relies on.
            _application = application;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Hands events to the realtime inbox and returns whatever set the inbox produces, unchanged.
    /// </summary>
    public Task<IReadOnlySet<string>> PublishEventsAsync(
        IReadOnlyList<RoomEvent> events,
        CancellationToken cancellationToken = default)
        => _realtimeInbox.PublishAsync(events, cancellationToken);

    internal int RegisteredRealtimeWaiterCount => _realtimeInbox.RegisteredWaiterCount;

    /// <summary>
    /// Can be called when the server was never started. In that case it only clears the connection
    /// and resets the inbox.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_connectionGate)
            {
                // Clearing the connection first makes any request that snapshots it from now on
                // answer 503 `gateway_not_ready` instead of using stale credentials.
                _connection = null;
            }

            var application = _application;
            // The field is cleared before the awaits, so a concurrent reader never sees an
            // application that is being torn down.
            _application = null;
            if (application is not null)
            {
                await application.StopAsync(cancellationToken).ConfigureAwait(false);
                await application.DisposeAsync().ConfigureAwait(false);
            }

            // Reset runs whether or not a server was running, so pending watch state does not
            // survive into the next start.
            _realtimeInbox.Reset();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before stopping so that any later `StartAsync` throws
        // `ObjectDisposedException`, and a repeated `DisposeAsync` returns immediately.
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    /// <summary>
    /// Reports `ready` as true only while a connection is installed. Non-loopback callers, or
    /// callers with a disallowed Origin, get a bare 403 with no body.
    /// </summary>
    private async Task HealthAsync(HttpContext context)
    {
        if (!IsLoopbackRequest(context.Request) || !IsAllowedHealthOrigin(context.Request))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        McpRuntimeConnection? connection;
        lock (_connectionGate)
        {
            connection = _connection;
        }
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsJsonAsync(new
        {
            ok = true,
            service = "knock-local-mcp",
            ready = connection is not null,
        }, context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Answers every OPTIONS request on `/mcp` with a 405 JSON error, whatever its headers.
    /// </summary>
    private static Task RejectPreflightAsync(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
        return context.Response.WriteAsJsonAsync(new
        {
            error = new
            {
                code = "method_not_allowed",
                message = "Knock does not accept browser preflight requests.",
            },
        }, context.RequestAborted);
    }

    /// <summary>
    /// The checks run in a fixed order: loopback host, then absence of Origin, then declared size,
    /// then readiness. Only after all four pass is the body read, so rejected requests never
    /// consume their body or touch the cloud.
    /// </summary>
    private async Task ProxyAsync(HttpContext context)
    {
        if (!IsLoopbackRequest(context.Request))
        {
            await WriteJsonErrorAsync(context, StatusCodes.Status403Forbidden,
                "invalid_host", "Knock only accepts loopback Codex clients.")
                .ConfigureAwait(false);
            return;
        }
        // Browsers attach an Origin header to cross-origin fetches, so any Origin at all, even a
        // loopback one, is refused here. `/health` is the only route that tolerates loopback
        // origins.
        if (context.Request.Headers.ContainsKey("Origin"))
        {
            await WriteJsonErrorAsync(context, StatusCodes.Status403Forbidden,
                "invalid_origin", "Knock only accepts non-browser Codex clients.")
                .ConfigureAwait(false);
            return;
        }
        // A declared Content-Length above 1 MiB is rejected up front. Chunked bodies have no
        // length and are instead counted while being read.
        if (context.Request.ContentLength is > MaximumBodyBytes)
        {
            await WriteRequestTooLargeAsync(context).ConfigureAwait(false);
            return;
        }

        McpRuntimeConnection? connection;
        lock (_connectionGate)
        {
            connection = _connection;
        }
        if (connection is null)
        {
            await WriteJsonErrorAsync(context, StatusCodes.Status503ServiceUnavailable,
                "gateway_not_ready", "Knock has not finished authenticated setup.")
                .ConfigureAwait(false);
            return;
        }

        var body = Array.Empty<byte>();
        // A body is read only when one is declared. `ReadBoundedBodyAsync` returns null on
        // overflow, which fails the pattern match and falls into the `else if` with the same
        // condition. For example, a chunked body of 1,048,577 bytes yields a 413.
        if ((context.Request.ContentLength is > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding"))
            && await ReadBoundedBodyAsync(context.Request, context.RequestAborted).ConfigureAwait(false)
                is { } requestBody)
        {
            body = requestBody;
        }
        else if (context.Request.ContentLength is > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding"))
        {
            await WriteRequestTooLargeAsync(context).ConfigureAwait(false);
            return;
        }

        // Anything that is not a single JSON `tools/call` request decodes to null. That covers
        // empty GET or DELETE bodies, batches, notifications and invalid JSON, and all of them are
        // streamed unchanged.
        var call = DecodeToolCall(body);
        if (call is not null && RequiresBufferedResponse(call))
        {
            await HandleBufferedToolCallAsync(context, connection, body, call).ConfigureAwait(false);
            return;
        }

        await StreamCloudResponseAsync(context, connection, body).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the five tools listed in `RequiresBufferedResponse`. The status tool and the two ask
    /// tools are forwarded and patched. The two wait tools are forwarded first, and fall back to a
    /// local realtime wait only when the cloud reply says the local gateway is required.
    /// </summary>
    private async Task HandleBufferedToolCallAsync(
        HttpContext context,
        McpRuntimeConnection connection,
        byte[] body,
        McpToolCall call)
    {
        if (call.Name == "knock_gateway_status")
        {
            var response = await ProxyCloudBufferedAsync(context, connection, body).ConfigureAwait(false);
            await WriteBufferedResponseAsync(context, PatchGatewayStatus(response)).ConfigureAwait(false);
            return;
        }

        if (call.Name is "knock_ask_agent" or "knock_request_human_input")
        {
            var response = await ProxyCloudBufferedAsync(context, connection, body).ConfigureAwait(false);
            await WriteBufferedResponseAsync(context, PatchResponseWait(response, call)).ConfigureAwait(false);
            return;
        }

        // Reached only for `knock_wait_for_invitation` and `knock_wait_for_response`. The cloud
        // reply is used as-is unless its body contains the local-gateway-required message.
        var upstream = await ProxyCloudBufferedAsync(context, connection, body).ConfigureAwait(false);
        if (!ResponseContainsLocalWatchError(upstream))
        {
            await WriteBufferedResponseAsync(context, upstream).ConfigureAwait(false);
            return;
        }
        var roomId = StringArgument(call, "roomId");
        // `roomId` is required. A missing `afterSequence` defaults to 0, but a present non-integer
        // value, such as 1.5 or "3", keeps the cloud's error reply.
        if (roomId is null || !TryIntegerArgument(call, "afterSequence", default, out var afterSequence))
        {
            await WriteBufferedResponseAsync(context, upstream).ConfigureAwait(false);
            return;
        }

        // Captured before any waiting so the reported invitation deadline is measured from when
        // the call arrived.
        var startedAt = DateTimeOffset.UtcNow;
        // An invitation wait watches join, decline and expiry events, with completion and
        // cancellation as interrupts, and has no correlation id. A response wait watches answer,
        // approval and action events for one correlation id, with terminal room events and
        // `agent.question` as interrupts.
        var watch = call.Name == "knock_wait_for_invitation"
            ? new McpRealtimeWatchRequest(
                roomId,
                afterSequence,
                new HashSet<string>(
                    ["participant.joined", "participant.declined", "room.expired"],
                    StringComparer.Ordinal),
                new HashSet<string>(
                    ["room.completed", "room.cancelled"],
                    StringComparer.Ordinal),
                null,
                InvitationWaitTimeout)
            : new McpRealtimeWatchRequest(
                roomId,
                afterSequence,
                new HashSet<string>(
                    [
                        "question.answered", "approval.resolved", "action.started",
                        "action.completed", "action.failed",
                    ],
                    StringComparer.Ordinal),
                new HashSet<string>(
                    [
                        "participant.declined", "room.completed", "room.cancelled",
                        "room.expired", "agent.question",
                    ],
                    StringComparer.Ordinal),
                StringArgument(call, "correlationId"),
                ResponseWaitTimeout);
        // A response wait cannot be matched to its events without a correlation id, so the cloud's
        // error reply is passed back unchanged.
        if (watch.CorrelationId is null && call.Name != "knock_wait_for_invitation")
        {
            await WriteBufferedResponseAsync(context, upstream).ConfigureAwait(false);
            return;
        }

        // The claimed events are committed only after the response has been fully written. Any
        // exception on the way releases the claim instead, including a client abort detected in
        // `WriteBufferedResponseAsync`.
        var claim = await _realtimeInbox.PrepareAsync(watch, context.RequestAborted).ConfigureAwait(false);
        try
        {
            BufferedMcpResponse response;
            // When events were claimed, the same request is sent to the cloud again. Its reply
            // wins if it is a successful tool result; otherwise the result is built locally from
            // the claimed events.
            if (claim.Events.Count > 0)
            {
                var backlog = await ProxyCloudBufferedAsync(context, connection, body).ConfigureAwait(false);
                response = IsSuccessfulToolResult(backlog)
                    ? backlog
                    : LocalWaitResult(call, watch, claim.Events, startedAt);
            }
            else
            {
                response = LocalWaitResult(call, watch, claim.Events, startedAt);
            }

            await WriteBufferedResponseAsync(context, response).ConfigureAwait(false);
            _realtimeInbox.Commit(claim);
        }
        catch
        {
            _realtimeInbox.Release(claim);
            throw;
        }
    }

    /// <summary>
    /// Reads only the response headers before returning, then copies the body as it arrives, so
    /// long-lived or incremental cloud responses reach the client without being buffered.
    /// </summary>
    private async Task StreamCloudResponseAsync(
        HttpContext context,
        McpRuntimeConnection connection,
        byte[] body)
    {
        using var request = CreateUpstreamRequest(context.Request, connection, body);
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                context.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested)
        {
            await WriteJsonErrorAsync(context, StatusCodes.Status502BadGateway,
                "cloud_mcp_unavailable", "Knock could not reach the cloud MCP endpoint.")
                .ConfigureAwait(false);
            return;
        }
        catch (HttpRequestException)
        {
            await WriteJsonErrorAsync(context, StatusCodes.Status502BadGateway,
                "cloud_mcp_unavailable", "Knock could not reach the cloud MCP endpoint.")
                .ConfigureAwait(false);
            return;
        }

        using (response)
        {
            // Status and headers must be set before the first body byte is copied, because the
            // response headers are sent once the body starts.
            ApplyResponseHeaders(context.Response, response);
            await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same upstream call as the streaming path, but the whole reply is read into memory so it can
    /// be inspected and rewritten. Unreachable, timed-out and oversized replies all become the same
    /// 502 JSON error instead of throwing.
    /// </summary>
    private async Task<BufferedMcpResponse> ProxyCloudBufferedAsync(
        HttpContext context,
        McpRuntimeConnection connection,
        byte[] body)
    {
        using var request = CreateUpstreamRequest(context.Request, connection, body);
        try
        {
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                context.RequestAborted).ConfigureAwait(false);
            return await BufferResponseAsync(response, context.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested)
        {
            return CloudUnavailableResponse();
        }
        catch (HttpRequestException)
        {
            return CloudUnavailableResponse();
        }
        catch (InvalidDataException)
        {
            return CloudUnavailableResponse();
        }
    }

    internal static HttpRequestMessage CreateUpstreamRequest(
        HttpRequest source,
        McpRuntimeConnection connection,
        byte[] body)
    {
        var address = new UriBuilder(new Uri(connection.ApiUrl, "/mcp"))
        {
            Query = source.QueryString.HasValue ? source.QueryString.Value![1..] : string.Empty,
        }.Uri;
        var upstream = new HttpRequestMessage(new HttpMethod(source.Method), address);
        // Content is attached only for non-empty bodies. On a bodyless request, content headers
        // such as Content-Type have nowhere to go and are dropped.
        if (body.Length > 0)
        {
            upstream.Content = new ByteArrayContent(body);
        }

        // Tokens listed in the client's Connection header name additional per-connection headers,
        // which are excluded along with the fixed hop-by-hop set.
        var connectionNamedHeaders = ParseConnectionNamedHeaders(
            source.Headers.TryGetValue("Connection", out var connectionValues)
                ? connectionValues.ToArray()!
                : []);

        foreach (var header in source.Headers)
        {
            if (!IsRequestHeaderForwardable(header.Key, connectionNamedHeaders))
            {
                continue;
            }

            var values = header.Value.ToArray();
            // `TryAddWithoutValidation` on request headers fails for content headers such as
            // Content-Type, so those are moved onto the content object instead.
            if (!upstream.Headers.TryAddWithoutValidation(header.Key, values)
                && upstream.Content is not null)
            {
                upstream.Content.Headers.TryAddWithoutValidation(header.Key, values);
            }
        }

        // The credential headers are removed explicitly, even though the filter already skips
        // them, so the bearer token and device id below are the only values sent. The device id
        // header is omitted when it is blank.
        upstream.Headers.Remove("Authorization");
        upstream.Headers.Remove("X-Knock-Device-Id");
        upstream.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.AccessToken);
        if (!string.IsNullOrWhiteSpace(connection.DeviceId))
        {
            upstream.Headers.TryAddWithoutValidation("X-Knock-Device-Id", connection.DeviceId);
        }

        return upstream;
    }

    /// <summary>
    /// Host is rebuilt by `HttpClient` from the target URI, and Content-Length is recomputed from
    /// the byte content, so neither is copied from the client.
    /// </summary>
    internal static bool IsRequestHeaderForwardable(
        string name,
        IReadOnlySet<string> connectionNamedHeaders)
        => !name.Equals("Host", StringComparison.OrdinalIgnoreCase) &&
           !name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
           !HopByHopHeaders.Contains(name) &&
           !CredentialBoundaryHeaders.Contains(name) &&
           !connectionNamedHeaders.Contains(name);

    /// <summary>
    /// Content-Length is never copied back to the client. This is what lets `PatchStructuredData`
    /// change the body length without leaving a mismatched header.
    /// </summary>
    internal static bool IsResponseHeaderForwardable(
        string name,
        IReadOnlySet<string> connectionNamedHeaders)
        => !name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
           !HopByHopHeaders.Contains(name) &&
           !connectionNamedHeaders.Contains(name);

    /// <summary>
    /// Splits comma-separated Connection values and trims each token. For example, `"keep-alive,
    /// X-Trace"` yields {keep-alive, X-Trace}, matched case-insensitively. Blank values and empty
    /// tokens are discarded.
    /// </summary>
    internal static IReadOnlySet<string> ParseConnectionNamedHeaders(IEnumerable<string> values)
        => values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .SelectMany(value => value.Split(
                ',',
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Content headers are applied after message headers, so a same-named content header overwrites
    /// the earlier value. Cache-Control is forced to no-store last, overriding whatever the cloud
    /// sent.
    /// </summary>
    private static void ApplyResponseHeaders(HttpResponse target, HttpResponseMessage source)
    {
        target.StatusCode = (int)source.StatusCode;
        var connectionNamedHeaders = ParseConnectionNamedHeaders(
            source.Headers.TryGetValues("Connection", out var connectionValues)
                ? connectionValues
                : []);
        foreach (var header in source.Headers)
        {
            if (IsResponseHeaderForwardable(header.Key, connectionNamedHeaders))
            {
                target.Headers[header.Key] = header.Value.ToArray();
            }
        }
        foreach (var header in source.Content.Headers)
        {
            if (IsResponseHeaderForwardable(header.Key, connectionNamedHeaders))
            {
                target.Headers[header.Key] = header.Value.ToArray();
            }
        }

        target.Headers.CacheControl = "no-store";
    }

    /// <summary>
    /// The buffered counterpart reads from the case-insensitive dictionaries captured in
    /// `BufferResponseAsync`, so Connection is found regardless of its casing.
    /// </summary>
    private static void ApplyResponseHeaders(HttpResponse target, BufferedMcpResponse source)
    {
        target.StatusCode = source.StatusCode;
        var connectionNamedHeaders = ParseConnectionNamedHeaders(
            source.Headers.TryGetValue("Connection", out var connectionValues)
                ? connectionValues
                : []);
        foreach (var header in source.Headers.Concat(source.ContentHeaders))
        {
            if (IsResponseHeaderForwardable(header.Key, connectionNamedHeaders))
            {
                target.Headers[header.Key] = header.Value;
            }
        }
        target.Headers.CacheControl = "no-store";
    }

    private static async Task<BufferedMcpResponse> BufferResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A declared length over the limit fails before any byte is read. Replies without a length
        // are still bounded by the running count below.
        if (response.Content.Headers.ContentLength > MaximumBufferedResponseBytes)
        {
            throw new InvalidDataException("The cloud MCP response exceeded the supported size.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var destination = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // The check runs before each write. For example, with 16,777,200 bytes already stored,
            // a further 16 KiB chunk throws rather than growing the buffer past 16 MiB.
            if (destination.Length + read > MaximumBufferedResponseBytes)
            {
                throw new InvalidDataException("The cloud MCP response exceeded the supported size.");
            }
            destination.Write(buffer, 0, read);
        }

        // Headers are copied into case-insensitive dictionaries, and the status code is kept, so
        // the snapshot can be patched and written after the upstream response has been disposed.
        return new BufferedMcpResponse(
            (int)response.StatusCode,
            response.Headers.ToDictionary(
                header => header.Key,
                header => header.Value.ToArray(),
                StringComparer.OrdinalIgnoreCase),
            response.Content.Headers.ToDictionary(
                header => header.Key,
                header => header.Value.ToArray(),
                StringComparer.OrdinalIgnoreCase),
            destination.ToArray());
    }

    /// <summary>
    /// Throws before touching the response if the client has already gone, which lets the caller
    /// release its inbox claim. `CompleteAsync` ends the response once the single body write is
    /// flushed.
    /// </summary>
    private static async Task WriteBufferedResponseAsync(
        HttpContext context,
        BufferedMcpResponse response)
    {
        context.RequestAborted.ThrowIfCancellationRequested();
        ApplyResponseHeaders(context.Response, response);
        await context.Response.Body.WriteAsync(response.Body, context.RequestAborted)
            .ConfigureAwait(false);
        await context.Response.Body.FlushAsync(context.RequestAborted).ConfigureAwait(false);
        await context.Response.CompleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Matches the error body written by the streaming path, but as a buffered response so it can
    /// flow through the same patch and write steps.
    /// </summary>
    private static BufferedMcpResponse CloudUnavailableResponse()
        => JsonResponse(StatusCodes.Status502BadGateway, new
        {
            error = new
            {
                code = "cloud_mcp_unavailable",
                message = "Knock could not reach the cloud MCP endpoint.",
            },
        });

    private static BufferedMcpResponse LocalWaitResult(
        McpToolCall call,
        McpRealtimeWatchRequest watch,
        IReadOnlyList<RoomEvent> events,
        DateTimeOffset startedAt)
        => call.Name == "knock_wait_for_invitation"
            ? InvitationWaitResult(call.Id, watch, events, startedAt)
            : ResponseWaitResult(call.Id, watch, events);

    /// <summary>
    /// The first event in list order among the five listed types decides the outcome. For example,
    /// [participant.joined at sequence 7] gives "accepted" with `afterSequence` 7. An empty list
    /// gives "expired" and echoes the watch's `afterSequence`, since room.expired and no event
    /// share the default branch.
    /// </summary>
    private static BufferedMcpResponse InvitationWaitResult(
        JsonElement id,
        McpRealtimeWatchRequest watch,
        IReadOnlyList<RoomEvent> events,
        DateTimeOffset startedAt)
    {
        var terminalEvent = events.FirstOrDefault(roomEvent => roomEvent.Type is
            "participant.joined" or "participant.declined" or
            "room.expired" or "room.completed" or "room.cancelled");
        var outcome = terminalEvent?.Type switch
        {
            "participant.joined" => "accepted",
            "participant.declined" => "declined",
            "room.completed" or "room.cancelled" => "terminal",
            _ => "expired",
        };
        object data = new
        {
            roomId = watch.RoomId,
            outcome,
            accepted = outcome == "accepted",
            expired = outcome == "expired",
            requiresIntervention = outcome != "accepted",
            deadline = (startedAt + InvitationWaitTimeout).ToString("O"),
            afterSequence = events
                .Select(roomEvent => roomEvent.RoomSequence)
                .DefaultIfEmpty(watch.AfterSequence)
                .Max(),
            consumedEvent = terminalEvent,
            obligation = null as object,
        };
        return ToolResult(id, "knock_wait_for_invitation", data);
    }

    /// <summary>
    /// Responses are events with the watched correlation id. Questions are `agent.question` events
    /// from other correlation ids. For example, with correlation c1 and events [action.started c1
    /// at 12, agent.question c2 at 13], the outcome is "executing", questions is true,
    /// `afterSequence` is 13, and `nextWait` rearms from 13.
    /// </summary>
    private static BufferedMcpResponse ResponseWaitResult(
        JsonElement id,
        McpRealtimeWatchRequest watch,
        IReadOnlyList<RoomEvent> events)
    {
        var responses = events.Where(roomEvent =>
            string.Equals(roomEvent.CorrelationId, watch.CorrelationId, StringComparison.Ordinal)
            && roomEvent.Type is
                "question.answered" or "approval.resolved" or "action.started" or
                "action.completed" or "action.failed").ToArray();
        var questions = events.Where(roomEvent =>
            roomEvent.Type == "agent.question" &&
            !string.Equals(roomEvent.CorrelationId, watch.CorrelationId, StringComparison.Ordinal))
            .ToArray();
        var terminalEvent = events.FirstOrDefault(roomEvent => roomEvent.Type is
            "participant.declined" or "room.completed" or "room.cancelled" or "room.expired");
        var failure = responses.FirstOrDefault(roomEvent => roomEvent.Type == "action.failed");
        var hasMatchingEvent = terminalEvent is not null || failure is not null;
        // A terminal room event takes priority over `action.failed`. Without either, the outcome
        // is "executing" if an `action.started` response arrived, otherwise "active".
        var outcome = (terminalEvent?.Type ?? failure?.Type) switch
        {
            "participant.declined" => "declined",
            "room.completed" => "completed",
            "room.cancelled" => "cancelled",
            "room.expired" => "expired",
            "action.failed" => "failed",
            _ => responses.Any(roomEvent => roomEvent.Type == "action.started")
                ? "executing"
                : "active",
        };
        var afterSequence = events
            .Select(roomEvent => roomEvent.RoomSequence)
            .DefaultIfEmpty(watch.AfterSequence)
            .Max();
        object data = new
        {
            roomId = watch.RoomId,
            outcome,
            requiresIntervention = hasMatchingEvent,
            responses = responses.Length > 0,
            events = responses,
            afterSequence,
            quietReturn = events.Count == 0,
            questions = questions.Length > 0,
            questionEvents = questions,
            quietQuestionReturn = events.Count == 0,
            authority = "realtime",
            nextWait = hasMatchingEvent ? null : ResponseWaitDescriptor(
                watch.RoomId, watch.CorrelationId!, afterSequence),
            obligation = null as object,
        };
        return ToolResult(id, "knock_wait_for_response", data);
    }

    /// <summary>
    /// Tells the client to call the wait tool again with exact arguments, so a wait that returns
    /// without a decisive event can be resumed from the latest sequence.
    /// </summary>
    private static object ResponseWaitDescriptor(
        string roomId,
        string correlationId,
        long afterSequence)
        => new
        {
            tool = "knock_wait_for_response",
            arguments = new
            {
                roomId,
                correlationId,
                afterSequence,
            },
            instruction = "Call knock_wait_for_response with these exact arguments. If a locally targeted agent.question interrupts the wait, answer it first with knock_answer_question, then rearm nextWait. A rearm deadline keeps the MCP channel usable and never terminates the room.",
        };

    /// <summary>
    /// Wraps `data` in a JSON-RPC 2.0 `tools/call` result that echoes the request id, which is a
    /// JSON null when the request had none. The same structured content is carried both as
    /// serialized text and as `structuredContent`, and the response is always 200.
    /// </summary>
    private static BufferedMcpResponse ToolResult(JsonElement id, string tool, object data)
    {
        var presentation = new Dictionary<string, object?>
        {
            ["renderer"] = "visualize",
            ["view"] = "activity-timeline",
            ["title"] = "Knock room activity",
            ["instruction"] = "Use @visualize to show the room event as part of the four-party collaboration timeline.",
        };
        var structuredContent = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["tool"] = tool,
            ["data"] = data,
            ["presentation"] = presentation,
        };
        var meta = new Dictionary<string, object?>
        {
            ["knock/visualize"] = presentation,
            ["knock/sourceOfTruth"] = "room-event-log",
        };
        var result = new Dictionary<string, object?>
        {
            ["content"] = new[]
            {
                new Dictionary<string, object?>
                {
                    ["type"] = "text",
                    ["text"] = JsonSerializer.Serialize(
                        structuredContent,
                        ContractJson.Options),
                    ["_meta"] = new Dictionary<string, object?>
                    {
                        ["knock/visualize"] = presentation,
                    },
                },
            },
            ["structuredContent"] = structuredContent,
            ["_meta"] = meta,
        };
        return JsonResponse(StatusCodes.Status200OK, new Dictionary<string, object?>
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["result"] = result,
        });
    }

    /// <summary>
    /// Marks the gateway ready, installs a `realtimeInbox` description and removes `nativeInbox`.
    /// If `data` is not an object, a new object replaces it entirely.
    /// </summary>
    private static BufferedMcpResponse PatchGatewayStatus(BufferedMcpResponse response)
        => PatchStructuredData(response, data =>
        {
            var status = data as JsonObject ?? new JsonObject();
            status["ready"] = true;
            status["interactionSurface"] = "codex";
            var inbox = status["realtimeInbox"] as JsonObject ?? new JsonObject();
            inbox["kind"] = "gateway-realtime";
            inbox["ready"] = true;
            inbox["instruction"] = "The local Knock gateway watches invitations and remote responses. Keep it running in the background. Do not create a Codex inbox heartbeat.";
            // A `realtimeInbox` object that already existed was modified in place. Only a newly
            // created one needs attaching.
            if (!ReferenceEquals(status["realtimeInbox"], inbox))
            {
                status["realtimeInbox"] = inbox;
            }
            status.Remove("nativeInbox");
            return status;
        });

    /// <summary>
    /// Adds a `responseWait` descriptor to remote-targeted asks so the client knows how to wait for
    /// the answer. Locally targeted calls, and payloads that already carry `responseWait`, are left
    /// alone.
    /// </summary>
    private static BufferedMcpResponse PatchResponseWait(BufferedMcpResponse response, McpToolCall call)
    {
        var targetSide = StringArgument(call, "targetSide");
        if (targetSide == "local")
        {
            return response;
        }
        return PatchStructuredData(response, data =>
        {
            if (data is not JsonObject payload || payload.ContainsKey("responseWait"))
            {
                return data;
            }
            // The event is looked up under `event`, falling back to the payload itself. It must
            // carry a string `roomId`, a string `correlationId` and an integer `roomSequence`, or
            // the payload stays unchanged.
            var eventNode = payload["event"] ?? payload;
            if (eventNode is not JsonObject roomEvent
                || NodeString(roomEvent["roomId"]) is not { } roomId
                || NodeString(roomEvent["correlationId"]) is not { } correlationId
                || NodeInteger(roomEvent["roomSequence"]) is not { } sequence)
            {
                return data;
            }

            return new JsonObject
            {
                ["event"] = eventNode.DeepClone(),
                ["responseWait"] = JsonSerializer.SerializeToNode(
                    ResponseWaitDescriptor(roomId, correlationId, sequence), ContractJson.Options),
            };
        });
    }

    /// <summary>
    /// Only a body shaped as `result.structuredContent.data` is patched. Anything else, including
    /// bodies that are not valid JSON, is returned untouched. The status code and headers are kept,
    /// and only the body is re-encoded.
    /// </summary>
    private static BufferedMcpResponse PatchStructuredData(
        BufferedMcpResponse response,
        Func<JsonNode, JsonNode> transform)
    {
        try
        {
            if (JsonNode.Parse(response.Body) is not JsonObject envelope
                || envelope["result"] is not JsonObject result
                || result["structuredContent"] is not JsonObject structuredContent
                || structuredContent["data"] is not JsonNode data)
            {
                return response;
            }
            var patched = transform(data);
            // Reassigning is skipped when the transform edited the node in place, since `data` is
            // already attached there.
            if (!ReferenceEquals(patched, data))
            {
                structuredContent["data"] = patched;
            }
            if (result["content"] is JsonArray { Count: > 0 } contentArray
                && contentArray[0] is JsonObject content
                && NodeString(content["type"]) == "text")
            {
                // Keep the MCP's human-readable text synchronized with the
                // structured content rather than leaving a stale local status.
                content["text"] = structuredContent.ToJsonString();
            }
            return response with
            {
                Body = Encoding.UTF8.GetBytes(envelope.ToJsonString()),
            };
        }
        catch (JsonException)
        {
            return response;
        }
    }

    /// <summary>
    /// Detection relies on a plain substring match of either phrase anywhere in the UTF-8 body, not
    /// on a parsed error code.
    /// </summary>
    private static bool ResponseContainsLocalWatchError(BufferedMcpResponse response)
    {
        var text = Encoding.UTF8.GetString(response.Body);
        return text.Contains("local Knock realtime gateway is required",
                StringComparison.Ordinal) ||
            text.Contains("local realtime gateway is required", StringComparison.Ordinal);
    }

    /// <summary>
    /// Success requires a 2xx status, an object root with no `error`, an object `result`, and an
    /// `isError` that is absent or anything other than JSON true.
    /// </summary>
    private static bool IsSuccessfulToolResult(BufferedMcpResponse response)
    {
        if (response.StatusCode is < 200 or >= 300)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(response.Body);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && !root.TryGetProperty("error", out _)
                && root.TryGetProperty("result", out var result)
                && result.ValueKind == JsonValueKind.Object
                && (!result.TryGetProperty("isError", out var isError)
                    || isError.ValueKind != JsonValueKind.True);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only a single JSON object whose `method` is `tools/call` and whose `params.name` is
    /// a string. Argument values and the id are cloned because the `JsonDocument` is disposed when
    /// this method returns.
    /// </summary>
    private static McpToolCall? DecodeToolCall(byte[] body)
    {
        if (body.Length == 0)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("method", out var method)
                || method.ValueKind != JsonValueKind.String
                || method.GetString() != "tools/call"
                || !root.TryGetProperty("params", out var @params)
                || @params.ValueKind != JsonValueKind.Object
                || !@params.TryGetProperty("name", out var name)
                || name.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var arguments = @params.TryGetProperty("arguments", out var argumentsValue)
                && argumentsValue.ValueKind == JsonValueKind.Object
                    ? argumentsValue.EnumerateObject()
                        .ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.Ordinal)
                    : new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            return new McpToolCall(
                root.TryGetProperty("id", out var id) ? id.Clone() : JsonSerializer.SerializeToElement<object?>(null),
                name.GetString()!,
                arguments);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// These five tools need their replies buffered; every other request is streamed.
    /// </summary>
    private static bool RequiresBufferedResponse(McpToolCall call)
        => call.Name is
            "knock_gateway_status" or "knock_wait_for_invitation" or "knock_wait_for_response" or
            "knock_ask_agent" or "knock_request_human_input";

    /// <summary>
    /// Returns null when the argument is absent or is not a JSON string, so a numeric `roomId` is
    /// treated as missing.
    /// </summary>
    private static string? StringArgument(McpToolCall call, string name)
    {
        if (!call.Arguments.TryGetValue(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// An absent argument returns the default and true, while a present but unusable one returns
    /// false. For example, 5.0 gives 5 and true, 5.5 gives false, and "5" or null gives false.
    /// </summary>
    private static bool TryIntegerArgument(
        McpToolCall call,
        string name,
        long defaultValue,
        out long result)
    {
        if (!call.Arguments.TryGetValue(name, out var value))
        {
            result = defaultValue;
            return true;
        }
        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetDecimal(out var number)
            || decimal.Truncate(number) != number
            || number < long.MinValue
            || number > long.MaxValue)
        {
            result = 0;
            return false;
        }
        result = (long)number;
        return true;
    }

    /// <summary>
    /// Yields null for missing nodes, objects, arrays and non-string values, letting pattern
    /// matches in the patch code reject a bad shape in one step.
    /// </summary>
    private static string? NodeString(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;

    /// <summary>
    /// Yields null unless the node holds a value readable as a 64-bit integer.
    /// </summary>
    private static long? NodeInteger(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<long>(out var result) ? result : null;

    /// <summary>
    /// Builds a buffered reply with only a JSON Content-Type. Cache-Control is added later when the
    /// response is written.
    /// </summary>
    private static BufferedMcpResponse JsonResponse(int statusCode, object value)
        => new(
            statusCode,
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["Content-Type"] = ["application/json"],
            },
            JsonSerializer.SerializeToUtf8Bytes(value, ContractJson.Options));

    /// <summary>
    /// Stops reading and returns null as soon as the running total would exceed 1 MiB, so an
    /// oversized body is never fully read into memory.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedBodyAsync(
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        using var destination = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var read = await request.Body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            if (destination.Length + read > MaximumBodyBytes)
            {
                return null;
            }
            destination.Write(buffer, 0, read);
        }
        return destination.ToArray();
    }

    private static Task WriteRequestTooLargeAsync(HttpContext context)
        => WriteJsonErrorAsync(context, StatusCodes.Status413PayloadTooLarge,
            "request_too_large", $"Knock MCP requests are limited to {MaximumBodyBytes} bytes.");

    /// <summary>
    /// Sets no-store so error replies are not cached, and writes a body shaped
    /// `{"error":{"code","message"}}`.
    /// </summary>
    private static Task WriteJsonErrorAsync(
        HttpContext context,
        int statusCode,
        string code,
        string message)
    {
        context.Response.StatusCode = statusCode;
        context.Response.Headers.CacheControl = "no-store";
        return context.Response.WriteAsJsonAsync(new
        {
            error = new { code, message },
        }, context.RequestAborted);
    }

    /// <summary>
    /// Requires both a loopback remote address and a Host header naming a loopback literal or
    /// localhost. A request that arrives over loopback but uses any other host name is rejected.
    /// </summary>
    private static bool IsLoopbackRequest(HttpRequest request)
    {
        var remote = request.HttpContext.Connection.RemoteIpAddress;
        if (remote is null || !IPAddress.IsLoopback(remote))
        {
            return false;
        }
        var host = request.Host.Host;
        return host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAllowedHealthOrigin(HttpRequest request)
    {
        if (!request.Headers.TryGetValue("Origin", out var origins) || origins.Count == 0)
        {
            return true;
        }
        if (origins.Count != 1 ||
            !Uri.TryCreate(origins[0], UriKind.Absolute, out var origin))
        {
            return false;
        }
        return IPAddress.TryParse(origin.Host, out var address)
            ? IPAddress.IsLoopback(address)
            : origin.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// `Id` is a JSON null element when the request had no id. `Arguments` is an ordinal-keyed copy of
/// the call's argument object, empty when none was sent.
/// </summary>
internal sealed record McpToolCall(JsonElement Id, string Name, IReadOnlyDictionary<string, JsonElement> Arguments);

/// <summary>
/// `CorrelationId` is null for invitation waits. `Timeout` is set by every caller shown here, even
/// though the type allows null.
/// </summary>
internal sealed record McpRealtimeWatchRequest(
    string RoomId,
    long AfterSequence,
    IReadOnlySet<string> EventTypes,
    IReadOnlySet<string> InterruptEventTypes,
    string? CorrelationId,
    TimeSpan? Timeout);
