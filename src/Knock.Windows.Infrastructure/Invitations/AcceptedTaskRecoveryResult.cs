/*
 * Pairs a recovered incoming invitation with the decision result produced for it.
 */
namespace Knock.Windows.Infrastructure.Invitations;

using Knock.Windows.Contracts;

public sealed record AcceptedTaskRecoveryResult(
    IncomingInvitation Invitation,
    InvitationDecisionResult Result);
