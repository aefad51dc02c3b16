/*
 * Reports and changes launch-at-login through the Windows StartupTask of a packaged app,
 * identified by the task id given at construction. Each call looks the task up afresh, so no task
 * object is held between calls, and Map translates every platform state to LaunchAtLoginStatus.
 */
using Windows.ApplicationModel;

namespace Knock.Windows.Platform.Startup;

/// <summary>
/// Uses StartupTask for packaged Knock distributions.
/// </summary>
public sealed class PackagedStartupTaskLaunchAtLoginService : ILaunchAtLoginService
{
    private readonly string _taskId;

    public PackagedStartupTaskLaunchAtLoginService(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        _taskId = taskId;
    }

    public async ValueTask<LaunchAtLoginStatus> GetStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is only checked around the WinRT calls; a lookup or request that has
        // started cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        var task = await StartupTask.GetAsync(_taskId);
        cancellationToken.ThrowIfCancellationRequested();
        return Map(task.State);
    }

    public async ValueTask<LaunchAtLoginStatus> SetEnabledAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var task = await StartupTask.GetAsync(_taskId);
        if (enabled)
        {
            // The returned state is mapped instead of being assumed Enabled, because the request
            // can leave the task disabled.
            var state = await task.RequestEnableAsync();
            cancellationToken.ThrowIfCancellationRequested();
            return Map(state);
        }

        task.Disable();
        return LaunchAtLoginStatus.Disabled;
    }

    /// <summary>
    /// States without an arm, such as EnabledByPolicy, fall through to Unavailable.
    /// </summary>
    private static LaunchAtLoginStatus Map(StartupTaskState state)
        => state switch
        {
            StartupTaskState.Enabled => LaunchAtLoginStatus.Enabled,
            StartupTaskState.Disabled => LaunchAtLoginStatus.Disabled,
            StartupTaskState.DisabledByUser => LaunchAtLoginStatus.DisabledByUser,
            StartupTaskState.DisabledByPolicy => LaunchAtLoginStatus.DisabledByPolicy,
            _ => LaunchAtLoginStatus.Unavailable
        };
}
