/*
 * Immutable record for a room that nests its RoomLifecycle and its RoomParticipant list;
 * System.Text.Json keeps any unmatched JSON properties in ExtensionData.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record Room(
    string Id,
    string Goal,
    string Status,
    string CreatedByUserId,
    string ProtocolVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? ExpiresAt,
    RoomLifecycle Lifecycle,
    IReadOnlyList<RoomParticipant> Participants,
    long LatestSequence)
{
    /// <summary>
    /// On deserialization this collects JSON properties with no matching member, and serialization
    /// writes them back out.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
