/*
 * Immutable record describing an invitation received in a room, with optional expiry and recovery
 * error.
 */
namespace Knock.Windows.Contracts;

public sealed record IncomingInvitation(
    string RoomId,
    string EventId,
    string Goal,
    string Summary,
    InvitationInviter Inviter,
    DateTimeOffset? InvitationExpiresAt = null,
    string? TaskRecoveryError = null);
