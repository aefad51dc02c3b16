/*
 * Immutable record holding a token request's fields for JSON serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record AblyTokenRequest(
    string KeyName,
    long Ttl,
    long Timestamp,
    string Capability,
    string ClientId,
    string Nonce,
    string Mac)
{
    /// <summary>
    /// Collects unmapped JSON properties so reserializing keeps them.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData { get; init; }
}
