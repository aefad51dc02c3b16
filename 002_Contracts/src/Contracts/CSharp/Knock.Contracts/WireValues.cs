namespace Knock.Windows.Contracts;

public enum InvitationDecision
{
    Join,
    Decline,
}
