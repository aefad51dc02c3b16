/*
 * Declares reading and setting launch at login; both methods report a LaunchAtLoginStatus rather
 * than a bool.
 */
namespace Knock.Windows.Platform.Startup;

public interface ILaunchAtLoginService
{
    ValueTask<LaunchAtLoginStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    ValueTask<LaunchAtLoginStatus> SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}
