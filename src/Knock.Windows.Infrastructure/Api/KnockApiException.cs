/*
 * Defines the exceptions KnockApiClient raises. Each carries a non-blank error code, an optional
 * HTTP status, cloned error details and the raw response body. The timeout and protocol subclasses
 * fix their codes to "request_timeout" and "protocol_error", and IsTransient decides which
 * failures a caller may retry.
 */
using System.Net;
using System.Text.Json;

namespace Knock.Windows.Infrastructure.Api;

public class KnockApiException : Exception
{
    public KnockApiException(
        string message,
        string code,
        HttpStatusCode? statusCode = null,
        JsonElement? details = null,
        string? responseBody = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Code = code;
        StatusCode = statusCode;
        // Cloning detaches the details from their source JsonDocument, so they stay valid after
        // that document is disposed.
        Details = details?.Clone();
        ResponseBody = responseBody;
    }

    public string Code { get; }
    public HttpStatusCode? StatusCode { get; }
    public JsonElement? Details { get; }
    public string? ResponseBody { get; }

    /// <summary>
    /// True for 408, 429, any status of 500 or above, and the timeout and transport codes. Protocol
    /// errors and other 4xx statuses are not transient.
    /// </summary>
    public bool IsTransient =>
        StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or
            HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
        || (StatusCode.HasValue && (int)StatusCode.Value >= 500)
        || Code is "request_timeout" or "transport_error";
}

public sealed class KnockApiTimeoutException : KnockApiException
{
    public KnockApiTimeoutException(TimeSpan timeout, Exception? innerException = null)
        : base("The Knock API request timed out.", "request_timeout", innerException: innerException)
    {
        Timeout = timeout;
    }

    public TimeSpan Timeout { get; }
}

public sealed class KnockApiProtocolException : KnockApiException
{
    public KnockApiProtocolException(string message, string? responseBody = null, Exception? innerException = null)
        : base(message, "protocol_error", responseBody: responseBody, innerException: innerException)
    {
    }
}
