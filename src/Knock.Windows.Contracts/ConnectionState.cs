/*
 * Snapshot of connection mode, sync cursor and polling state; Offline builds a disconnected state
 * keeping the given cursor and error.
 */
using System;

namespace Knock.Windows.Contracts;

public sealed record ConnectionState(
    ConnectionMode Mode,
    bool Connected,
    long Cursor,
    int? NextPollMs = null,
    DateTimeOffset? LastSyncedAt = null,
    string? Error = null)
{
    public static ConnectionState Offline(long cursor = 0, string? error = null)
    {
        return new(ConnectionMode.Offline, false, cursor, Error: error);
    }
}
