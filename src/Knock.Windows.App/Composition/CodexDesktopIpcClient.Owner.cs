namespace Knock.Windows.App.Composition;

internal sealed partial class CodexDesktopIpcClient
{
    /// <summary>
    /// Follows the thread and waits until a Codex Desktop client owns it, answering the owner's client id.
    /// </summary>
    private async Task<string> WaitForOwnerAsync(string threadId, CancellationToken cancellationToken)
    {
        // The id joins the followed set before any connection exists, so a reconnect inside the
        // loop announces it again, and status requests for it get answered.
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        lock (_followGate)
        {
            _followedThreads.Add(threadId);
        }

        var deadline = CreateDeadline(OwnerTimeout);
        using var ownerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends connect attempts and probe delays at the deadline, so waiting
        // stops there even between deadline checks.
        ownerCancellation.CancelAfter(Remaining(deadline));
        try
        {
            while (!IsExpired(deadline))
            {
                var connection = await EnsureConnectedAsync(deadline, ownerCancellation.Token).ConfigureAwait(false);
                if (TryGetOwner(threadId, connection, out var owner))
                {
                    return owner;
                }

                // Ownership is learned only from a snapshot broadcast, so each probe announces
                // following again to ask the owner for one.
                await SendFollowingAsync(connection, threadId, true, null, ownerCancellation.Token).ConfigureAwait(false);
                await Task.Delay(OwnerProbeInterval, ownerCancellation.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only this wait's own deadline cancels here when the caller's token does not: that is a timeout, not a cancellation.
        }

        throw new CodexDesktopIpcException($"Codex Desktop did not open task {threadId} in time.", "owner-timeout");
    }
}
