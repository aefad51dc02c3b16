/*
 * Error payload with a code, a message and optional free-form JSON details.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record ApiErrorBody(
    string Code,
    string Message,
    JsonElement? Details = null)
{
    /// <summary>
    /// Keeps extra error properties.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData { get; init; }
}
