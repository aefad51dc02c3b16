/*
 * Lists the actions an invitation notification can report: open, accept or decline.
 */
namespace Knock.Windows.Platform.Notifications;

public enum InvitationNotificationAction
{
    Open,
    Accept,
    Decline
}
