/*
 * Bundles an invitation with the delivery id, name and prompt for launching its task.
 */
namespace Knock.Windows.Infrastructure.Invitations;

using Knock.Windows.Contracts;

public sealed record InvitationTaskLaunchRequest(
    IncomingInvitation Invitation,
    string StableDeliveryId,
    string Name,
    string Prompt);
