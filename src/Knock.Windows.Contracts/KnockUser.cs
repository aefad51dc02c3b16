/*
 * Immutable record for a user profile, with an avatar Uri and a creation timestamp.
 */
using System;

namespace Knock.Windows.Contracts;

public sealed record KnockUser(
    string Id,
    string DisplayName,
    string Username,
    string Identifier,
    Uri AvatarUrl,
    DateTimeOffset CreatedAt);
