namespace Knock.Windows.App.Presentation;

/// <summary>
/// Id is the key the runtime finds the gateway invitation by, so it must stay unique per
/// invitation.
/// </summary>
public sealed record InvitationPresentation(
    string Id,
    string InviterDisplayName,
    string InviterIdentifier,
    string Goal,
    string? RequestNote = null,
    string? AvatarUrl = null,
    string? TaskRecoveryError = null);

/// <summary>
/// Explicit source for the local idle preview invitation.
/// </summary>
public static class InvitationPreview
{
    /// <summary>
    /// An id equal to this, or starting with the prefix below, marks an invitation as a preview.
    /// </summary>
    public const string DemoInvitationId = "demo-invitation";
    public const string InvitationIdPrefix = "preview-invitation-";
    public const string PreviewDisplayName = "Lucien Marchal";
    public const string PreviewGoal = "Peux-tu retrouver ma photo de profil sur cet ordinateur et me donner son emplacement ?";

    /// <summary>
    /// Creates a local preview invitation with a fresh preview identifier.
    /// </summary>
    public static InvitationPresentation CreatePreview() =>
        new(
            $"{InvitationIdPrefix}{Guid.NewGuid():D}",
            PreviewDisplayName,
            string.Empty,
            PreviewGoal);

    /// <summary>
    /// Replaces the demo source's externally addressed account, request and avatar with
    /// the local preview presentation. Real handles and invitations pass through unchanged.
    /// </summary>
    public static InvitationPresentation UsePreviewWhenApplicable(InvitationPresentation invitation)
    {
        ArgumentNullException.ThrowIfNull(invitation);

        // Anything without a preview id comes back as the same instance.
        if (!IsPreview(invitation))
        {
            return invitation;
        }

        // Every outward-facing field is overwritten, so a preview never shows the source's
        // account, note or avatar; Id and TaskRecoveryError are kept.
        return invitation with
        {
            InviterDisplayName = PreviewDisplayName,
            InviterIdentifier = string.Empty,
            Goal = PreviewGoal,
            RequestNote = null,
            AvatarUrl = null,
        };
    }

    /// <summary>
    /// Ordinal, so the match is exact and independent of culture.
    /// </summary>
    private static bool IsPreview(InvitationPresentation invitation) =>
        invitation.Id.Equals(DemoInvitationId, StringComparison.Ordinal) ||
        invitation.Id.StartsWith(InvitationIdPrefix, StringComparison.Ordinal);
}
