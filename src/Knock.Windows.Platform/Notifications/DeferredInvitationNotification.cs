namespace Knock.Windows.Platform.Notifications;

public sealed record DeferredInvitationNotification(
    string InvitationId,
    string Title,
    string Body);

public sealed class InvitationNotificationActivatedEventArgs : EventArgs
{
    public InvitationNotificationActivatedEventArgs(string invitationId, InvitationNotificationAction action)
    {
        InvitationId = invitationId;
        Action = action;
    }

    public string InvitationId { get; }

    public InvitationNotificationAction Action { get; }
}
