namespace Knock.Windows.App.ViewModels;

/// <summary>
/// Screens of the invitation window. Submitting covers both accept and decline, told apart by the
/// submitting decision.
/// </summary>
public enum InvitationVisualState
{
    Loading,
    Ready,
    EditingNote,
    Submitting,
    Accepted,
    Declined,
    AcceptedTaskNeedsRetry,
    Unavailable
}
