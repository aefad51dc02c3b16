/*
 * Sends JSON requests to the Knock HTTP API and turns the responses into contract types. Each
 * public endpoint method builds a relative path and an optional body. It then calls one of
 * SendRequiredAsync, SendDocumentAsync, SendNoContentAsync or SendBinaryRequiredAsync, and all of
 * them end in SendAsync. SendAsync resolves the path against the normalized origin, adds the
 * bearer token, device and idempotency headers, and applies a timeout linked to the caller's
 * token. It reads at most 16 MiB of body and maps non-success statuses to KnockApiException. The
 * callers then parse the bytes and deserialize them with ContractJson.Options, turning empty, null
 * or malformed payloads into KnockApiProtocolException.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Knock.Windows.Contracts;
using Knock.Windows.Core;

namespace Knock.Windows.Infrastructure.Api;

public sealed class KnockApiClient : IKnockApiClient
{
    /// <summary>
    /// Used whenever no timeout is passed, both here and by KnockApiClientFactory.
    /// </summary>
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes. ReadBoundedAsync checks it against both the declared
    /// Content-Length and the bytes actually read.
    /// </summary>
    private const int MaximumResponseBytes = 16 * 1024 * 1024;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Stored trimmed, or null when blank. When null, every authenticated call and
    /// GetRealtimeAuthMetadata throw InvalidOperationException through RequireAccessToken.
    /// </summary>
    private readonly string? _accessToken;
    /// <summary>
    /// When set, it is sent as X-Knock-Device-Id on every request, including the unauthenticated
    /// registration call.
    /// </summary>
    private readonly string? _deviceId;
    private readonly TimeSpan _requestTimeout;

    public KnockApiClient(
        HttpClient httpClient,
        Uri baseUri,
        string? accessToken = null,
        string? deviceId = null,
        TimeSpan? requestTimeout = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        BaseUri = NormalizeBaseUri(baseUri);
        _accessToken = NullIfWhiteSpace(accessToken);
        _deviceId = NullIfWhiteSpace(deviceId);
        _requestTimeout = requestTimeout ?? DefaultRequestTimeout;

        // Zero and negative spans are rejected, except Timeout.InfiniteTimeSpan (-1 ms). That
        // value makes SendAsync skip CancelAfter, so only the caller's token can cancel.
        if (_requestTimeout <= TimeSpan.Zero && _requestTimeout != Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        }
    }

    public Uri BaseUri { get; }

    /// <summary>
    /// Makes no HTTP call. It returns the token endpoint URL, the POST method and a Bearer header,
    /// so another component can fetch realtime tokens with the same credentials.
    /// </summary>
    public RealtimeAuthMetadata GetRealtimeAuthMetadata()
    {
        var accessToken = RequireAccessToken();
        return new RealtimeAuthMetadata(
            Resolve("api/realtime/token"),
            HttpMethod.Post.Method,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Authorization"] = "Bearer " + accessToken
            });
    }

    public ValueTask<RegisterDeviceResponse> RegisterDeviceAsync(
        RegisterDeviceRequest request,
        CancellationToken cancellationToken = default)
    {
        // The only call sent with authenticated: false, so it works before any access token
        // exists.
        return SendRequiredAsync<RegisterDeviceResponse>(
            HttpMethod.Post,
            "api/devices/register",
            request ?? throw new ArgumentNullException(nameof(request)),
            authenticated: false,
            cancellationToken: cancellationToken);
    }

    public ValueTask<CurrentDeviceResponse> GetCurrentDeviceAsync(CancellationToken cancellationToken = default)
    {
        return SendRequiredAsync<CurrentDeviceResponse>(
            HttpMethod.Get,
            "api/devices/current",
            cancellationToken: cancellationToken);
    }

    public async ValueTask RevokeCurrentDeviceAsync(CancellationToken cancellationToken = default)
    {
        // The response bytes are discarded, so any success status is accepted whether or not it
        // has a body.
        await SendNoContentAsync(
            HttpMethod.Delete,
            "api/devices/current",
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<UpdateCurrentUserResponse> UpdateCurrentUserAsync(
        UpdateCurrentUserRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendRequiredAsync<UpdateCurrentUserResponse>(
            HttpMethod.Patch,
            "api/users/current",
            request ?? throw new ArgumentNullException(nameof(request)),
            cancellationToken: cancellationToken);
    }

    public ValueTask<UpdateCurrentUserResponse> UploadCurrentUserAvatarAsync(
        ReadOnlyMemory<byte> content,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        // Sends raw image bytes with the given media type instead of a JSON body, and still
        // expects a JSON user response back.
        return SendBinaryRequiredAsync<UpdateCurrentUserResponse>(
            HttpMethod.Post,
            "api/users/current/avatar",
            content,
            contentType,
            cancellationToken);
    }

    public ValueTask<UpdateCurrentUserResponse> ResetCurrentUserAvatarAsync(
        CancellationToken cancellationToken = default)
    {
        return SendRequiredAsync<UpdateCurrentUserResponse>(
            HttpMethod.Delete,
            "api/users/current/avatar",
            cancellationToken: cancellationToken);
    }

    public async ValueTask<IReadOnlyList<Room>> ListRoomsAsync(CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(
            HttpMethod.Get,
            "api/rooms",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;

        JsonElement rooms;
        // Accepts either a bare array or an object whose "rooms" property is an array. Any other
        // shape, including an object without that property, is a protocol error.
        if (root.ValueKind == JsonValueKind.Array)
        {
            rooms = root;
        }
        else if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("rooms", out var wrappedRooms)
            && wrappedRooms.ValueKind == JsonValueKind.Array)
        {
            rooms = wrappedRooms;
        }
        else
        {
            // The whole root is attached as raw text for diagnostics.
            throw new KnockApiProtocolException("Knock API returned an invalid rooms response.", root.GetRawText());
        }

        try
        {
            return JsonSerializer.Deserialize<IReadOnlyList<Room>>(rooms, ContractJson.Options)
                ?? throw new KnockApiProtocolException("Knock API returned a null rooms collection.");
        }
        catch (JsonException exception)
        {
            throw new KnockApiProtocolException("Knock API returned an invalid rooms response.", rooms.GetRawText(), exception);
        }
    }

    public ValueTask<RoomDetail> GetRoomAsync(string roomId, CancellationToken cancellationToken = default)
    {
        return SendRequiredAsync<RoomDetail>(
            HttpMethod.Get,
            "api/rooms/" + EscapeId(roomId, nameof(roomId)),
            cancellationToken: cancellationToken);
    }

    public async ValueTask<RoomEvent> AppendEventAsync(
        string roomId,
        AppendEventInput input,
        CancellationToken cancellationToken = default)
    {
        // The input's IdempotencyKey is forwarded as the Idempotency-Key header; SendAsync skips
        // it when it is blank.
        ArgumentNullException.ThrowIfNull(input);
        using var document = await SendDocumentAsync(
            HttpMethod.Post,
            "api/rooms/" + EscapeId(roomId, nameof(roomId)) + "/events",
            input,
            idempotencyKey: input.IdempotencyKey,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var root = document.RootElement;
        // Unwraps an "event" property when the response is an object that has one; otherwise the
        // root itself is read as the event.
        var eventElement = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("event", out var wrapped)
            ? wrapped
            : root;
        return DeserializeRequired<RoomEvent>(eventElement, "room event");
    }

    public ValueTask<PollEventsResponse> PollEventsAsync(
        long cursor,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Valid ranges are cursor >= 0 and 1 <= limit <= 1000; 0 or 1001 for limit throws before
        // any request is built.
        ArgumentOutOfRangeException.ThrowIfNegative(cursor);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        if (limit > 1_000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), "The event page limit cannot exceed 1,000.");
        }

        // Formats with the invariant culture so the query text does not depend on the current
        // culture. For example, cursor 1500 and limit 100 give "api/events?cursor=1500&limit=100".
        var path = string.Create(
            CultureInfo.InvariantCulture,
            $"api/events?cursor={cursor}&limit={limit}");
        return SendRequiredAsync<PollEventsResponse>(
            HttpMethod.Get,
            path,
            cancellationToken: cancellationToken);
    }

    public async ValueTask AcknowledgeEventsAsync(
        long cursor,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cursor);
        // The cursor travels as a JSON body rather than in the query string.
        await SendNoContentAsync(
            HttpMethod.Post,
            "api/events/ack",
            new AcknowledgeEventsRequest(cursor),
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<AblyTokenRequest> RequestRealtimeTokenAsync(
        CancellationToken cancellationToken = default)
    {
        return SendRequiredAsync<AblyTokenRequest>(
            HttpMethod.Post,
            "api/realtime/token",
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Parses the payload into a JsonDocument, deserializes the root into T and disposes the
    /// document before returning. The type name is used as the description in error messages.
    /// </summary>
    private async ValueTask<T> SendRequiredAsync<T>(
        HttpMethod method,
        string path,
        object? body = null,
        bool authenticated = true,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        using var document = await SendDocumentAsync(
            method,
            path,
            body,
            authenticated,
            idempotencyKey,
            cancellationToken).ConfigureAwait(false);
        return DeserializeRequired<T>(document.RootElement, typeof(T).Name);
    }

    private async ValueTask<T> SendBinaryRequiredAsync<T>(
        HttpMethod method,
        string path,
        ReadOnlyMemory<byte> content,
        string contentType,
        CancellationToken cancellationToken)
    {
        // Empty content is rejected before any request is made.
        if (content.IsEmpty)
        {
            throw new ArgumentException("Image content cannot be empty.", nameof(content));
        }

        // A value such as "image/png" parses; null or malformed text throws ArgumentException.
        if (!MediaTypeHeaderValue.TryParse(contentType, out var parsedContentType))
        {
            throw new ArgumentException("Image content type is invalid.", nameof(contentType));
        }

        // ByteArrayContent needs an array, so the memory is copied once here.
        using var body = new ByteArrayContent(content.ToArray());
        body.Headers.ContentType = parsedContentType;
        // Passes the body as rawContent, which takes precedence over the JSON body path in
        // SendAsync. The call is always authenticated and has no idempotency key.
        var payload = await SendAsync(method, path, null, true, null, cancellationToken, body).ConfigureAwait(false);
        if (payload.Length == 0)
        {
            throw new KnockApiProtocolException("Knock API returned an empty response.");
        }

        try
        {
            // Repeats the empty-check and parse steps of SendDocumentAsync, because that method
            // cannot take raw content.
            using var document = JsonDocument.Parse(payload);
            return DeserializeRequired<T>(document.RootElement, typeof(T).Name);
        }
        catch (JsonException exception)
        {
            throw new KnockApiProtocolException(
                "Knock API returned invalid JSON.",
                DecodeForDiagnostics(payload),
                exception);
        }
    }

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it; every caller here does so
    /// with using.
    /// </summary>
    private async ValueTask<JsonDocument> SendDocumentAsync(
        HttpMethod method,
        string path,
        object? body = null,
        bool authenticated = true,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync(method, path, body, authenticated, idempotencyKey, cancellationToken).ConfigureAwait(false);
        if (payload.Length == 0)
        {
            throw new KnockApiProtocolException("Knock API returned an empty response.");
        }

        try
        {
            return JsonDocument.Parse(payload);
        }
        catch (JsonException exception)
        {
            throw new KnockApiProtocolException(
                "Knock API returned invalid JSON.",
                DecodeForDiagnostics(payload),
                exception);
        }
    }

    private async ValueTask SendNoContentAsync(
        HttpMethod method,
        string path,
        object? body = null,
        bool authenticated = true,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        _ = await SendAsync(method, path, body, authenticated, idempotencyKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The single place where requests are built, sent and read. Each wrapper above differs only in
    /// what it does with the returned bytes.
    /// </summary>
    private async ValueTask<byte[]> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        bool authenticated,
        string? idempotencyKey,
        CancellationToken cancellationToken,
        HttpContent? rawContent = null)
    {
        // Disposing the request at the end also disposes whatever content was attached to it.
        using var request = new HttpRequestMessage(method, Resolve(path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (authenticated)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireAccessToken());
        }

        if (_deviceId is not null)
        {
            // TryAddWithoutValidation sends the value as it is, without HttpClient's header format
            // checks.
            request.Headers.TryAddWithoutValidation("X-Knock-Device-Id", _deviceId);
        }

        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        }

        if (rawContent is not null)
        {
            request.Content = rawContent;
        }
        else if (body is not null)
        {
            // Serializes with the runtime type of the body, so all of its properties are written
            // rather than those of object.
            request.Content = JsonContent.Create(body, body.GetType(), options: ContractJson.Options);
        }

        // Either the caller's token or the timeout cancels this source. The same token covers both
        // the send and the body read, so the timeout spans the whole exchange.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (_requestTimeout != Timeout.InfiniteTimeSpan)
        {
            timeout.CancelAfter(_requestTimeout);
        }

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead keeps HttpClient from buffering the body, so ReadBoundedAsync
            // can enforce the size cap itself.
            response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the two causes. If the caller did not cancel, the cancellation
            // came from the timeout or from other internal cancellation and becomes
            // KnockApiTimeoutException. A cancellation by the caller propagates unchanged as
            // OperationCanceledException.
            throw new KnockApiTimeoutException(_requestTimeout, exception);
        }
        catch (HttpRequestException exception)
        {
            // Uses code "transport_error", which KnockApiException.IsTransient treats as
            // retryable.
            throw new KnockApiException(
                "The Knock API could not be reached.",
                "transport_error",
                innerException: exception);
        }

        using (response)
        {
            byte[] payload;
            try
            {
                // The body is read before the status check, so error payloads are available to
                // CreateHttpException.
                payload = await ReadBoundedAsync(response.Content, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new KnockApiTimeoutException(_requestTimeout, exception);
            }
            catch (HttpRequestException exception)
            {
                throw new KnockApiException(
                    "The Knock API response could not be read.",
                    "transport_error",
                    response.StatusCode,
                    innerException: exception);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw CreateHttpException(response.StatusCode, payload);
            }

            return payload;
        }
    }

    /// <summary>
    /// Prefers a structured ApiErrorResponse envelope, but only when both its code and its message
    /// are non-empty. Otherwise it builds an "http_error" exception whose message is the decoded
    /// body. For example, a 503 with an empty body yields "Knock API request failed with status
    /// 503."
    /// </summary>
    private static KnockApiException CreateHttpException(HttpStatusCode statusCode, byte[] payload)
    {
        var body = DecodeForDiagnostics(payload);
        if (payload.Length != 0)
        {
            try
            {
                var error = JsonSerializer.Deserialize<ApiErrorResponse>(payload, ContractJson.Options)?.Error;
                if (error?.Code is { Length: > 0 } && error.Message is { Length: > 0 })
                {
                    return new KnockApiException(
                        error.Message,
                        error.Code,
                        statusCode,
                        error.Details,
                        body);
                }
            }
            catch (JsonException)
            {
            }
        }

        // A body that is not the expected envelope, or is not JSON at all, ends up here as the
        // message.
        var message = string.IsNullOrWhiteSpace(body)
            ? $"Knock API request failed with status {(int)statusCode}."
            : body;
        return new KnockApiException(message, "http_error", statusCode, responseBody: body);
    }

    /// <summary>
    /// A JSON literal null produces a protocol exception instead of returning null. Malformed
    /// content is wrapped with the element's raw text.
    /// </summary>
    private static T DeserializeRequired<T>(JsonElement element, string description)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(element, ContractJson.Options)
                ?? throw new KnockApiProtocolException("Knock API returned a null " + description + " response.");
        }
        catch (JsonException exception)
        {
            throw new KnockApiProtocolException(
                "Knock API returned an invalid " + description + " response.",
                element.GetRawText(),
                exception);
        }
    }

    private static async ValueTask<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        var declaredLength = content.Headers.ContentLength;
        // ContentLength is nullable; when the header is absent the comparison is false, and only
        // the streaming check below applies.
        if (declaredLength > MaximumResponseBytes)
        {
            throw new KnockApiProtocolException("Knock API response exceeded the maximum supported size.");
        }

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var destination = new MemoryStream();
        var buffer = new byte[64 * 1024];

        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return destination.ToArray();
            }

            // The check runs before writing, so memory never grows beyond the cap. A body of
            // exactly 16,777,216 bytes is accepted.
            if (destination.Length + read > MaximumResponseBytes)
            {
                throw new KnockApiProtocolException("Knock API response exceeded the maximum supported size.");
            }

            destination.Write(buffer, 0, read);
        }
    }

    private string RequireAccessToken()
    {
        // Throws InvalidOperationException rather than a KnockApiException, so callers catching
        // API errors do not catch a missing registration.
        return _accessToken ?? throw new InvalidOperationException("Device is not registered.");
    }

    private Uri Resolve(string relativePath)
    {
        // The base path is always "/". Trimming leading slashes stops a path such as "//host/x"
        // from being read as a network-path reference to another host.
        return new Uri(BaseUri, relativePath.TrimStart('/'));
    }

    private static Uri NormalizeBaseUri(Uri baseUri)
    {
        ArgumentNullException.ThrowIfNull(baseUri);

        if (!baseUri.IsAbsoluteUri
            || (baseUri.Scheme is not ("http" or "https"))
            || !string.IsNullOrEmpty(baseUri.UserInfo)
            || !string.IsNullOrEmpty(baseUri.Query)
            || !string.IsNullOrEmpty(baseUri.Fragment))
        {
            throw new ArgumentException("The Knock API URL must be an absolute HTTP(S) origin.", nameof(baseUri));
        }

        var builder = new UriBuilder(baseUri) { Path = "/", Query = string.Empty, Fragment = string.Empty };
        return builder.Uri;
    }

    private static string EscapeId(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // Trimmed and percent-escaped into a single path segment, so "a/b" becomes "a%2Fb" and
        // cannot reach a different route.
        return Uri.EscapeDataString(value.Trim());
    }

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Decodes as UTF-8, with invalid bytes replaced, and truncates to 16,384 characters to keep
    /// exception data bounded.
    /// </summary>
    private static string DecodeForDiagnostics(byte[] payload)
    {
        if (payload.Length == 0)
        {
            return string.Empty;
        }

        var text = Encoding.UTF8.GetString(payload);
        return text.Length > 16 * 1024 ? text[..(16 * 1024)] : text;
    }
}

/// <summary>
/// Every client it creates shares the one HttpClient and one timeout; only the base URI, access
/// token and device id vary.
/// </summary>
public sealed class KnockApiClientFactory : IKnockApiClientFactory
{
    private readonly HttpClient _httpClient;
    private readonly TimeSpan _requestTimeout;

    public KnockApiClientFactory(HttpClient httpClient, TimeSpan? requestTimeout = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _requestTimeout = requestTimeout ?? KnockApiClient.DefaultRequestTimeout;
    }

    public IKnockApiClient Create(Uri baseUri, string? accessToken, string? deviceId = null)
    {
        return new KnockApiClient(_httpClient, baseUri, accessToken, deviceId, _requestTimeout);
    }
}
