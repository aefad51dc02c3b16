namespace Knock.Windows.App.Composition;

internal sealed partial class CodexDesktopIpcClient
{
    /// <summary>
    /// Follows the thread and waits until a Codex Desktop client owns it, answering the owner's client id.
    /// </summary>
    private async Task<string> WaitForOwnerAsync(string threadId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        lock (_followGate)
        {
            _followedThreads.Add(threadId);
        }

        var deadline = CreateDeadline(OwnerTimeout);
        while (true)
        {
            var connection = await EnsureConnectedAsync(deadline, cancellationToken).ConfigureAwait(false);
            if (TryGetOwner(threadId, connection, out var owner))
            {
                return owner;
            }

            await SendFollowingAsync(connection, threadId, true, null, cancellationToken).ConfigureAwait(false);
            if (IsExpired(deadline))
            {
                throw new CodexDesktopIpcException($"Codex Desktop did not open task {threadId} in time.", "owner-timeout");
            }

            await Task.Delay(OwnerProbeInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
