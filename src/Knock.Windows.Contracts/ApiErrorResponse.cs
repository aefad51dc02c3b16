/*
 * Wraps an error body under a single Error property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record ApiErrorResponse(ApiErrorBody Error)
{
    /// <summary>
    /// Retains unknown envelope fields.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData { get; init; }
}
