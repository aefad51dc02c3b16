using System.Text.Json;
using Knock.Windows.Platform.Persistence;

namespace Knock.Windows.App.Composition;

internal sealed record CodexProjectlessMembership(string ThreadId, string RootDirectory, string OutputDirectory);

/// <summary>
/// Records under the Codex home which threads are projectless chats, with their root and output folders,
/// merged with what is already recorded there.
/// </summary>
internal sealed class CodexProjectlessStateRegistry(string codexHome) : IAsyncDisposable
{
    private readonly AtomicJsonFileStore<Dictionary<string, CodexProjectlessMembership>> _store = new(
        Path.Combine(codexHome, "knock-projectless-threads.json"),
        new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task RegisterManyAsync(IEnumerable<CodexProjectlessMembership> memberships, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(memberships);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var recorded = await _store.LoadAsync(cancellationToken).ConfigureAwait(false) ?? new(StringComparer.Ordinal);
            foreach (var membership in memberships)
            {
                recorded[membership.ThreadId] = membership;
            }

            await _store.SaveAsync(recorded, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        _store.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }
}
