/*
 * Immutable record for one member of a room, linked to it through RoomId, with an optional
 * identifier and avatar.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record RoomParticipant(
    string Id,
    string RoomId,
    string UserId,
    string Kind,
    string Side,
    string DisplayName,
    string MembershipStatus,
    DateTimeOffset CreatedAt,
    string? Identifier = null,
    Uri? AvatarUrl = null)
{
    /// <summary>
    /// Holds JSON properties that match no member, so they survive a deserialize-serialize round
    /// trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
