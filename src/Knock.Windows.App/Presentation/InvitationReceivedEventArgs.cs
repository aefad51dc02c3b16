/*
 * Event payload carrying one received InvitationPresentation to event subscribers.
 */
namespace Knock.Windows.App.Presentation;

public sealed class InvitationReceivedEventArgs(InvitationPresentation invitation) : EventArgs
{
    public InvitationPresentation Invitation { get; } = invitation;
}
