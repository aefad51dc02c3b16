// Stand-in for the Knock cloud: in-memory users, devices, tokens, rooms, the global event log and invite codes.
using System.Security.Cryptography;
using System.Text.Json;
using Knock.Windows.Contracts;

namespace Knock.Stubs.KnockCloud;

public sealed class CloudException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed record Session(KnockUser User, KnockDevice Device);

public sealed class KnockCloudState
{
    public const string ProtocolVersion = "1";
    private readonly object _gate = new();
    private readonly Dictionary<string, KnockUser> _users = new(StringComparer.Ordinal);
    private readonly Dictionary<string, KnockDevice> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _deviceByToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _inviteIdentifiers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _acknowledged = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string ContentType, byte[] Content)> _avatars = new(StringComparer.Ordinal);
    private readonly List<RoomEvent> _events = [];

    public static string NewId(string prefix) => prefix + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    public RegisterDeviceResponse Register(RegisterDeviceRequest request)
    {
        lock (_gate)
        {
            if (!_inviteIdentifiers.TryGetValue(request.InviteCode, out var identifier)
                || !string.Equals(identifier, request.Identifier, StringComparison.OrdinalIgnoreCase))
            {
                throw new CloudException(403, "invalid_invite", "The invite code does not match this identifier.");
            }

            var user = _users.Values.First(u => string.Equals(u.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
            var device = new KnockDevice(NewId("dev"), user.Id, request.DeviceName, request.Platform, request.Version, Now, Now);
            var token = NewId("tok");
            _devices[device.Id] = device;
            _deviceByToken[token] = device.Id;
            return new RegisterDeviceResponse(user, device, token, ProtocolVersion);
        }
    }

    public Session Authenticate(string? authorization, string? deviceId)
    {
        lock (_gate)
        {
            var token = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..] : null;
            if (token is null || !_deviceByToken.TryGetValue(token, out var id) || (deviceId is not null && deviceId != id))
            {
                throw new CloudException(401, "unauthorized", "The device credential is unknown or revoked.");
            }

            var device = _devices[id];
            return new Session(_users[device.UserId], device);
        }
    }

    public void Revoke(Session session)
    {
        lock (_gate)
        {
            foreach (var token in _deviceByToken.Where(entry => entry.Value == session.Device.Id).Select(entry => entry.Key).ToList())
            {
                _deviceByToken.Remove(token);
            }

            _devices.Remove(session.Device.Id);
        }
    }

    public KnockUser UpdateUser(string userId, Func<KnockUser, KnockUser> change)
    {
        lock (_gate)
        {
            return _users[userId] = change(_users[userId]);
        }
    }

    public KnockUser SetAvatar(string userId, Uri baseUri, string? contentType, byte[]? content)
    {
        lock (_gate)
        {
            if (content is null)
            {
                _avatars.Remove(userId);
                return _users[userId] = _users[userId] with { AvatarUrl = DefaultAvatar(baseUri, userId) };
            }

            _avatars[userId] = (contentType!, content);
            var version = Convert.ToHexStringLower(SHA256.HashData(content))[..12];
            return _users[userId] = _users[userId] with { AvatarUrl = new Uri(baseUri, $"avatars/{userId}?v={version}") };
        }
    }

    public (string ContentType, byte[] Content)? Avatar(string userId)
    {
        lock (_gate)
        {
            return _avatars.TryGetValue(userId, out var avatar) ? avatar : null;
        }
    }

    public IReadOnlyList<Room> Rooms(string userId)
    {
        lock (_gate)
        {
            return _rooms.Values.Where(room => room.Participants.Any(p => p.UserId == userId)).OrderBy(room => room.CreatedAt).ToList();
        }
    }

    public RoomDetail RoomDetail(string roomId, string? userId)
    {
        lock (_gate)
        {
            var room = RoomLocked(roomId, userId);
            return new RoomDetail(room, room.Participants, _events.Where(e => e.RoomId == roomId).ToList());
        }
    }

    public PollEventsResponse Poll(string userId, long cursor, int limit)
    {
        lock (_gate)
        {
            var visible = _events.Where(e => e.GlobalCursor > cursor && _rooms[e.RoomId].Participants.Any(p => p.UserId == userId)).ToList();
            var page = visible.Take(limit).ToList();
            return new PollEventsResponse(page, page.Count > 0 ? page[^1].GlobalCursor : cursor, visible.Count > page.Count, page.Count > 0 ? 250 : 1000);
        }
    }

    public void Acknowledge(string userId, long cursor)
    {
        lock (_gate)
        {
            _acknowledged[userId] = Math.Max(cursor, _acknowledged.GetValueOrDefault(userId));
        }
    }

    /// <summary>Appends an event as the given user's participant of the sender kind, applying membership changes.</summary>
    public RoomEvent Append(string roomId, string userId, string deviceId, AppendEventInput input)
    {
        lock (_gate)
        {
            var room = RoomLocked(roomId, userId);
            var existing = _events.FirstOrDefault(e => e.RoomId == roomId && e.SenderUserId == userId && e.IdempotencyKey == input.IdempotencyKey);
            if (existing is not null)
            {
                return existing;
            }

            var sender = room.Participants.FirstOrDefault(p => p.UserId == userId && p.Kind == input.SenderKind)
                ?? throw new CloudException(403, "not_a_participant", "The sender is not a participant of this room.");
            if (input.Type is "participant.joined" or "participant.declined")
            {
                if (room.ExpiresAt <= Now || room.Status == "expired")
                {
                    throw new CloudException(410, "room_expired", "The invitation expired before it was accepted.");
                }

                if (room.Lifecycle.Phase == "terminal")
                {
                    throw new CloudException(409, "room_terminal", "The collaboration room is already closed.");
                }

                if (sender.MembershipStatus != "invited")
                {
                    throw new CloudException(409, "membership_already_resolved", "This invitation was already answered.");
                }

                var joined = input.Type == "participant.joined";
                room = room with
                {
                    Status = joined ? "active" : "declined",
                    Lifecycle = joined
                        ? room.Lifecycle with { Phase = "active", AcceptedAt = Now }
                        : room.Lifecycle with { Phase = "terminal", TerminalAt = Now, TerminalReason = "declined" },
                    Participants = room.Participants
                        .Select(p => p.UserId == userId && (p.Kind == "human" || joined) ? p with { MembershipStatus = joined ? "joined" : "declined" } : p)
                        .ToList(),
                };
            }
            else if (room.Lifecycle.Phase == "terminal")
            {
                throw new CloudException(409, "room_terminal", "The collaboration room is already closed.");
            }

            return AppendLocked(room, sender, input, deviceId);
        }
    }

    public CreatedRoom CreateRoom(Uri baseUri, CreateRoomRequest request)
    {
        lock (_gate)
        {
            var host = UserForIdentifierLocked(baseUri, request.InviterIdentifier ?? "host@knock.test", request.InviterName);
            var guest = UserForIdentifierLocked(baseUri, request.Identifier);
            var roomId = NewId("room");
            var created = Now;
            var expiresAt = created + TimeSpan.FromSeconds(request.ExpiresInSeconds ?? 3600);
            RoomParticipant Participant(KnockUser user, string kind, string side, string membership) =>
                new(NewId("part"), roomId, user.Id, kind, side, kind == "agent" ? user.DisplayName + "'s agent" : user.DisplayName,
                    membership, created, user.Identifier, user.AvatarUrl);
            var hostHuman = Participant(host, "human", "host", "joined");
            var guestHuman = Participant(guest, "human", "guest", "invited");
            var room = new Room(roomId, request.Goal, "invited", host.Id, ProtocolVersion, created, created, expiresAt,
                new RoomLifecycle("invited", expiresAt, null, null, null),
                [hostHuman, Participant(host, "agent", "host", "joined"), guestHuman, Participant(guest, "agent", "guest", "invited")], 0);
            var inviteCode = NewId("inv");
            _inviteIdentifiers[inviteCode] = guest.Identifier;
            var payload = new Dictionary<string, object?>
            {
                ["recipientUserId"] = guest.Id,
                ["inviter"] = new { displayName = host.DisplayName, identifier = host.Identifier },
                ["goal"] = request.Goal,
                ["summary"] = request.Summary ?? request.Goal,
                ["invitationExpiresAt"] = expiresAt,
            };
            var invited = AppendLocked(room, hostHuman, new AppendEventInput("participant.invited", "human", NewId("idem"), ToPayload(payload), guestHuman.Id), "control");
            var joinLink = $"knock://join?identifier={Uri.EscapeDataString(guest.Identifier)}&invite={inviteCode}";
            return new CreatedRoom(roomId, inviteCode, joinLink, guest.Id, invited);
        }
    }

    /// <summary>Appends an event from the remote collaborator (the room's creator), for example an agent.question.</summary>
    public RoomEvent AppendRemote(string roomId, RemoteEventRequest request)
    {
        lock (_gate)
        {
            var room = RoomLocked(roomId, null);
            var sender = room.Participants.First(p => p.UserId == room.CreatedByUserId && p.Kind == (request.SenderKind ?? "agent"));
            var target = request.TargetSide is null ? null : room.Participants.First(p => p.Side == request.TargetSide && p.Kind == (request.TargetKind ?? "agent")).Id;
            return AppendLocked(room, sender, new AppendEventInput(request.Type, sender.Kind, NewId("idem"), ToPayload(request.Payload ?? new Dictionary<string, object?>()),
                target, request.CorrelationId), "control");
        }
    }

    public RoomEvent Expire(string roomId)
    {
        lock (_gate)
        {
            var room = RoomLocked(roomId, null);
            room = room with { Status = "expired", ExpiresAt = Now, Lifecycle = room.Lifecycle with { Phase = "terminal", TerminalAt = Now, TerminalReason = "expired" } };
            var sender = room.Participants.First(p => p.UserId == room.CreatedByUserId && p.Kind == "human");
            return AppendLocked(room, sender, new AppendEventInput("room.expired", "system", NewId("idem"), ToPayload(new Dictionary<string, object?>())), "control");
        }
    }

    public object GatewayStatus(Session session)
    {
        var rooms = Rooms(session.User.Id);
        return new
        {
            ready = false,
            userId = session.User.Id,
            deviceId = session.Device.Id,
            rooms = rooms.Count,
            activeRooms = rooms.Count(room => room.Lifecycle.Phase == "active"),
            nativeInbox = new { kind = "polling" },
        };
    }

    private RoomEvent AppendLocked(Room room, RoomParticipant sender, AppendEventInput input, string deviceId)
    {
        var roomEvent = new RoomEvent(NewId("evt"), room.Id, _events.Count + 1, room.LatestSequence + 1, input.Type, "1", sender.Id, sender.UserId,
            input.SenderKind, input.TargetParticipantId, input.CorrelationId, input.IdempotencyKey, input.Payload, Now, deviceId,
            input.DeviceSignature ?? "unsigned");
        _events.Add(roomEvent);
        _rooms[room.Id] = room with { LatestSequence = roomEvent.RoomSequence, UpdatedAt = roomEvent.CreatedAt };
        return roomEvent;
    }

    private Room RoomLocked(string roomId, string? userId) =>
        _rooms.TryGetValue(roomId, out var room) && (userId is null || room.Participants.Any(p => p.UserId == userId))
            ? room
            : throw new CloudException(404, "room_not_found", "The collaboration room does not exist.");

    private KnockUser UserForIdentifierLocked(Uri baseUri, string identifier, string? displayName = null)
    {
        var user = _users.Values.FirstOrDefault(u => string.Equals(u.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
        if (user is null)
        {
            var id = NewId("usr");
            var name = displayName ?? identifier.Split('@')[0];
            user = new KnockUser(id, name, name.ToLowerInvariant().Replace(' ', '_'), identifier, DefaultAvatar(baseUri, id), Now);
            _users[id] = user;
        }

        return user;
    }

    private static Uri DefaultAvatar(Uri baseUri, string userId) => new(baseUri, $"avatars/{userId}/default");

    private static IReadOnlyDictionary<string, JsonElement> ToPayload(IReadOnlyDictionary<string, object?> values) =>
        values.ToDictionary(entry => entry.Key, entry => JsonSerializer.SerializeToElement(entry.Value, ContractJson.Options), StringComparer.Ordinal);
}

public sealed record CreateRoomRequest(string Identifier, string Goal, string? Summary = null, string? InviterName = null, string? InviterIdentifier = null, int? ExpiresInSeconds = null);

public sealed record CreatedRoom(string RoomId, string InviteCode, string JoinLink, string InvitedUserId, RoomEvent Invitation);

public sealed record RemoteEventRequest(string Type, string? SenderKind = null, string? TargetSide = null, string? TargetKind = null, string? CorrelationId = null, Dictionary<string, object?>? Payload = null);
