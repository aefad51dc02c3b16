/*
 * Holds one invitation decision with its decision event, any launched task, launch attempt count,
 * last error and update time.
 */
using Knock.Windows.Contracts;

namespace Knock.Windows.Infrastructure.Invitations;

public sealed record AcceptedTaskOutboxItem(
    string LocalUserId,
    string InvitationEventId,
    IncomingInvitation Invitation,
    InvitationDecisionInput Input,
    string DecisionIdempotencyKey,
    RoomEvent DecisionEvent,
    InvitationTask? Task,
    int LaunchAttempts,
    string LastError,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Only accepted decisions with no task yet count as pending; declines never do.
    /// </summary>
    public bool IsPending => Input.Decision == InvitationDecision.Accept && Task is null;
}
