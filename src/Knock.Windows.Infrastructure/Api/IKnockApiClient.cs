/*
 * Declares the contract for a client of the Knock API, plus a record that bundles an auth URL, a
 * method string and a header map for realtime authentication. The base URI and the auth metadata
 * are read synchronously. Every other member returns a ValueTask and accepts an optional
 * cancellation token.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Knock.Windows.Contracts;

namespace Knock.Windows.Infrastructure.Api;

/// <summary>
/// Record equality compares Headers by reference, because the member is typed as the dictionary
/// interface. Two instances with equal header contents still compare unequal unless they share the
/// same dictionary.
/// </summary>
public sealed record RealtimeAuthMetadata(
    Uri AuthUrl,
    string Method,
    IReadOnlyDictionary<string, string> Headers);

public interface IKnockApiClient
{
    Uri BaseUri { get; }
    RealtimeAuthMetadata GetRealtimeAuthMetadata();
    ValueTask<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken cancellationToken = default);
    ValueTask<CurrentDeviceResponse> GetCurrentDeviceAsync(CancellationToken cancellationToken = default);
    ValueTask RevokeCurrentDeviceAsync(CancellationToken cancellationToken = default);
    ValueTask<UpdateCurrentUserResponse> UpdateCurrentUserAsync(UpdateCurrentUserRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the raw bytes and their content type as separate arguments, and returns the same
    /// response type as UpdateCurrentUserAsync.
    /// </summary>
    ValueTask<UpdateCurrentUserResponse> UploadCurrentUserAvatarAsync(
        ReadOnlyMemory<byte> content,
        string contentType,
        CancellationToken cancellationToken = default);
    ValueTask<UpdateCurrentUserResponse> ResetCurrentUserAvatarAsync(CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<Room>> ListRoomsAsync(CancellationToken cancellationToken = default);
    ValueTask<RoomDetail> GetRoomAsync(string roomId, CancellationToken cancellationToken = default);
    ValueTask<RoomEvent> AppendEventAsync(string roomId, AppendEventInput input, CancellationToken cancellationToken = default);
    /// <summary>
    /// The cursor is a long position, and limit falls back to 100 when the caller omits it.
    /// </summary>
    ValueTask<PollEventsResponse> PollEventsAsync(long cursor, int limit = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a cursor of the same long type that PollEventsAsync accepts.
    /// </summary>
    ValueTask AcknowledgeEventsAsync(long cursor, CancellationToken cancellationToken = default);
    ValueTask<AblyTokenRequest> RequestRealtimeTokenAsync(CancellationToken cancellationToken = default);
}
