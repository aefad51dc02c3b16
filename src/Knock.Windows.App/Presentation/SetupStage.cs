namespace Knock.Windows.App.Presentation;

/// <summary>
/// Present maps a missing snapshot to Discovering and a running gateway to Ready.
/// </summary>
public enum SetupStage
{
    Discovering,
    NeedsSignIn,
    InstallingPlugin,
    Ready,
    Error
}

public enum InvitationDecision
{
    Accept,
    Decline
}
