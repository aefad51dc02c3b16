/*
 * Immutable snapshot of gateway setup status, versions and optional account details; IsReady
 * combines the stage and the checks into one flag.
 */
namespace Knock.Windows.App.Presentation;

public sealed record GatewayPresentation(
    SetupStage SetupStage,
    string LocalAccountName,
    bool CodexDetected,
    bool ChatGptAccountDetected,
    bool PluginInstalled,
    bool LoopbackGatewayReady,
    bool KnockCloudReachable,
    bool LaunchAtLogin,
    string AppVersion,
    string GatewayVersion,
    string? AttentionMessage = null,
    string? KnockUsername = null,
    string? KnockIdentifier = null,
    string? KnockAvatarUrl = null)
{
    /// <summary>
    /// Requires stage Ready plus all five checks; LaunchAtLogin and the optional fields are
    /// ignored.
    /// </summary>
    public bool IsReady =>
        SetupStage == SetupStage.Ready &&
        CodexDetected &&
        ChatGptAccountDetected &&
        PluginInstalled &&
        LoopbackGatewayReady &&
        KnockCloudReachable;
}
