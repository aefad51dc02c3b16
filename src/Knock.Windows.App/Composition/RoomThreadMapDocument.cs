/*
 * Records describing a versioned JSON document of room-to-thread mappings, where the document and
 * each mapping keep any JSON properties they do not declare.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.App.Composition;

internal sealed record RoomThreadMapDocument(
    int Version,
    IReadOnlyList<RoomThreadMapping> Records)
{
    /// <summary>
    /// On read, System.Text.Json puts undeclared properties here and writes them back on
    /// serialization, so a round trip keeps those fields.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}

internal sealed record RoomThreadMapping(
    string RoomId,
    string ThreadId,
    string Cwd,
    string LocalAgentParticipantId,
    string LocalSide,
    string? ActiveTurnId,
    long LastConsumedSequence,
    long LastGlobalCursor,
    string Status,
    string? WaitReason,
    bool ElicitationPaused,
    string UpdatedAt,
    string? Name = null,
    string? FrozenInitialPrompt = null)
{
    /// <summary>
    /// The same round-trip capture, applied to each mapping record.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
