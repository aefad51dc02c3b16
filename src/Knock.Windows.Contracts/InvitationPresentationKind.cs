/*
 * Names the states in which an invitation can be presented.
 */
namespace Knock.Windows.Contracts;

public enum InvitationPresentationKind
{
    Hidden,
    Loading,
    Request,
    Composing,
    Submitting,
    AcceptedNeedsRetry,
    Failed,
    Unavailable,
}
