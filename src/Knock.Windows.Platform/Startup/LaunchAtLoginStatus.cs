/*
 * Separates enabled, plain disabled, disabled by user, disabled by policy, and unavailable
 * launch-at-login states.
 */
namespace Knock.Windows.Platform.Startup;

public enum LaunchAtLoginStatus
{
    Disabled,
    Enabled,
    DisabledByUser,
    DisabledByPolicy,
    Unavailable
}
