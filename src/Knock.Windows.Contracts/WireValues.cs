/*
 * Declares the two decisions an invitation response can carry.
 */
namespace Knock.Windows.Contracts;

public enum InvitationDecision
{
    Accept,
    Decline,
}
