/*
 * Immutable record for one device: owner id, name, platform, version and two timestamps.
 */
using System;

namespace Knock.Windows.Contracts;

public sealed record KnockDevice(
    string Id,
    string UserId,
    string Name,
    DevicePlatform Platform,
    string Version,
    DateTimeOffset LastSeenAt,
    DateTimeOffset CreatedAt);
