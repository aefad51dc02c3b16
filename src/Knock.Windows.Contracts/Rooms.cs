/*
 * Defines the JSON contract records for a room with its participants and events, a single room
 * event, and the input for appending an event; each record keeps JSON properties it does not
 * declare.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record RoomDetail(
    Room Room,
    IReadOnlyList<RoomParticipant> Participants,
    IReadOnlyList<RoomEvent> Events)
{
    /// <summary>
    /// System.Text.Json puts properties that match no declared member here and writes them back out
    /// on serialization, so unknown fields survive a round trip; the initializer leaves it null.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData { get; init; } = null!;
}

public sealed record RoomEvent(
    string Id,
    string RoomId,
    long GlobalCursor,
    long RoomSequence,
    string Type,
    string SchemaVersion,
    string SenderParticipantId,
    string SenderUserId,
    string SenderKind,
    string? TargetParticipantId,
    string? CorrelationId,
    string IdempotencyKey,
    IReadOnlyDictionary<string, JsonElement> Payload,
    DateTimeOffset CreatedAt,
    string DeviceId,
    string DeviceSignature)
{
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData { get; init; } = null!;
}

/// <summary>
/// Target, correlation and signature default to null, so a caller must supply only type, sender
/// kind, idempotency key and payload.
/// </summary>
public sealed record AppendEventInput(
    string Type,
    string SenderKind,
    string IdempotencyKey,
    IReadOnlyDictionary<string, JsonElement> Payload,
    string? TargetParticipantId = null,
    string? CorrelationId = null,
    string? DeviceSignature = null)
{
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData { get; init; } = null!;
}
