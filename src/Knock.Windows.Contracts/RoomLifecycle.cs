/*
 * Immutable record for a room's phase and its nullable lifecycle timestamps and terminal reason.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record RoomLifecycle(
    string Phase,
    DateTimeOffset? InvitationExpiresAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? TerminalAt,
    string? TerminalReason)
{
    /// <summary>
    /// Unmatched JSON properties land here and are written back on serialization.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
