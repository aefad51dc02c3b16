/*
 * Describes which invitation view state to show, carrying the invitation, decision, retry input
 * and message. Its computed properties are excluded from JSON serialization, so only the
 * positional values are written.
 */
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record InvitationPresentation(
    InvitationPresentationKind Kind,
    IncomingInvitation? Invitation = null,
    InvitationDecision? Decision = null,
    InvitationDecisionInput? RetryInput = null,
    string? Message = null)
{
    [JsonIgnore]
    public bool IsVisible => Kind is not InvitationPresentationKind.Hidden;

    /// <summary>
    /// Builds a key that changes with the kind, decision or event id. For example, Request with
    /// EventId "e1" gives "request-e1", and a null Invitation gives "request-". Failed reads the
    /// decision from RetryInput, not from Decision. Other kinds lower-case their name, so Hidden
    /// becomes "hidden".
    /// </summary>
    [JsonIgnore]
    public string AnimationKey =>
        Kind switch
        {
            InvitationPresentationKind.Request => $"request-{Invitation?.EventId}",
            InvitationPresentationKind.Composing => $"compose-{Decision}-{Invitation?.EventId}",
            InvitationPresentationKind.Submitting => $"submit-{Decision}-{Invitation?.EventId}",
            InvitationPresentationKind.AcceptedNeedsRetry => $"retry-{Invitation?.EventId}",
            InvitationPresentationKind.Failed => $"failure-{RetryInput?.Decision}-{Invitation?.EventId}",
            _ => Kind.ToString().ToLowerInvariant()
        };

    /// <summary>
    /// Shared instances; positional record properties are init-only, so reuse cannot leak changes.
    /// </summary>
    public static InvitationPresentation Hidden { get; } = new(InvitationPresentationKind.Hidden);
    public static InvitationPresentation Loading { get; } = new(InvitationPresentationKind.Loading);
}
