/*
 * Adapts platform and infrastructure services to the runtime's gateway interfaces, and keeps
 * accepted-task outbox entries in a JSON file. The outbox loads the file once into an in-memory
 * dictionary keyed by invitation event id. Every read or change runs under a single-slot
 * semaphore, so loading, saving and swapping the cache never interleave. Changes copy the cached
 * dictionary, save the copy, and only then replace the cache. The other adapters forward calls to
 * an inner service, turning a launch-at-login status into a bool or an avatar response into its
 * user.
 */
using System.Text.Json;
using Knock.Windows.Contracts;
using Knock.Windows.Infrastructure.Api;
using Knock.Windows.Infrastructure.Invitations;
using Knock.Windows.Infrastructure.Runtime;
using Knock.Windows.Platform.Persistence;
using Knock.Windows.Platform.Security;
using Knock.Windows.Platform.Startup;

namespace Knock.Windows.App.Composition;

internal sealed class PersistentAcceptedTaskOutbox : IAcceptedTaskOutbox, IDisposable {
    readonly AtomicJsonFileStore<AcceptedTaskOutboxDocument> _store;
    /// <summary>
    /// Single-slot gate that guards _items and the store; each public outbox method takes it before
    /// EnsureLoadedAsync and releases it in a finally block.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first load. After that, UpsertAsync and DeleteAsync replace it with a new
    /// dictionary and never change it in place.
    /// </summary>
    Dictionary<string, AcceptedTaskOutboxItem>? _items;

    public PersistentAcceptedTaskOutbox(string path) {
        _store = new AtomicJsonFileStore<AcceptedTaskOutboxDocument>(path, ContractJson.Options);
    }

    public async ValueTask<AcceptedTaskOutboxItem?> GetAsync(string invitationEventId, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(invitationEventId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var items = await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            return items.TryGetValue(invitationEventId, out var item) ? item : null;
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Snapshots the items in UpdatedAt order while holding the gate, then releases the gate before
    /// yielding. A consumer can therefore call UpsertAsync or DeleteAsync inside its loop without
    /// waiting on the semaphore, and those changes do not alter the snapshot being enumerated.
    /// </summary>
    public async IAsyncEnumerable<AcceptedTaskOutboxItem> ListAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default) {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        AcceptedTaskOutboxItem[] items;
        try {
            var loaded = await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            items = [.. loaded.Values.OrderBy(item => item.UpdatedAt)];
        }
        finally {
            _gate.Release();
        }
        foreach (var item in items) {
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
        }
    }

    public async ValueTask UpsertAsync(AcceptedTaskOutboxItem item, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(item);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var current = await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // Copies the cache and sets the item under its InvitationEventId, which replaces any
            // entry with the same id. The cached dictionary stays untouched until the save
            // succeeds.
            var updated = new Dictionary<string, AcceptedTaskOutboxItem>(current, StringComparer.Ordinal) {
                [item.InvitationEventId] = item
            };
            await SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            // Reached only if SaveAsync did not throw, so a failed write leaves the cache matching
            // the last saved file.
            _items = updated;
        }
        finally {
            _gate.Release();
        }
    }

    public async ValueTask DeleteAsync(string invitationEventId, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(invitationEventId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var current = await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // Deleting an id that is not present does nothing and skips the file write.
            if (!current.ContainsKey(invitationEventId)) {
                return;
            }
            var updated = new Dictionary<string, AcceptedTaskOutboxItem>(current, StringComparer.Ordinal);
            updated.Remove(invitationEventId);
            await SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            _items = updated;
        }
        finally {
            _gate.Release();
        }
    }

    public void Dispose() {
        _store.Dispose();
        _gate.Dispose();
    }

    /// <summary>
    /// Callers must already hold _gate, because this method reads and assigns _items without
    /// locking.
    /// </summary>
    async ValueTask<Dictionary<string, AcceptedTaskOutboxItem>> EnsureLoadedAsync(CancellationToken cancellationToken) {
        if (_items is not null) {
            return _items;
        }
        var document = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A missing document or a null Items list gives an empty dictionary. Duplicate ids in the
        // file collapse to the last one in file order. For example, entries A at t1 followed by A
        // at t2 keep the t2 entry, since SaveAsync writes in UpdatedAt order.
        _items = document?.Items?
            .GroupBy(item => item.InvitationEventId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal)
            ?? new Dictionary<string, AcceptedTaskOutboxItem>(StringComparer.Ordinal);
        return _items;
    }

    /// <summary>
    /// Writes the values sorted by UpdatedAt, the same order that ListAsync yields.
    /// </summary>
    ValueTask SaveAsync(
        IReadOnlyDictionary<string, AcceptedTaskOutboxItem> items,
        CancellationToken cancellationToken) =>
        _store.SaveAsync(
            new AcceptedTaskOutboxDocument([
                .. items.Values.OrderBy(item => item.UpdatedAt)
            ]),
            cancellationToken);
}

internal sealed class SettingsStoreRuntimeAdapter(string path) : IGatewaySettingsStore, IDisposable {
    readonly AtomicJsonFileStore<PersistedGatewayState> _store = new(path, ContractJson.Options);

    public async ValueTask<PersistedGatewayState> LoadAsync(CancellationToken cancellationToken = default) =>
        (await _store.LoadAsync(cancellationToken).ConfigureAwait(false))!;

    public ValueTask SaveAsync(PersistedGatewayState state, CancellationToken cancellationToken = default) =>
        _store.SaveAsync(state, cancellationToken);

    /// <summary>
    /// Clearing deletes the settings file through the store instead of saving an empty state.
    /// </summary>
    public ValueTask ClearAsync(CancellationToken cancellationToken = default) => _store.DeleteAsync(cancellationToken);

    public void Dispose() => _store.Dispose();
}

internal sealed class CredentialStoreRuntimeAdapter(ICredentialStore inner) : IGatewayCredentialStore {
    public ValueTask<string?> ReadAsync(CancellationToken cancellationToken = default) => inner.ReadAsync(cancellationToken);

    public ValueTask WriteAsync(string credential, CancellationToken cancellationToken = default) => inner.WriteAsync(credential, cancellationToken);

    public ValueTask ClearAsync(CancellationToken cancellationToken = default) => inner.ClearAsync(cancellationToken);
}

internal sealed class LaunchAtLoginRuntimeAdapter(ILaunchAtLoginService inner) : ILaunchAtLoginRuntime {
    /// <summary>
    /// Any status other than Enabled counts as false.
    /// </summary>
    public async ValueTask<bool> GetEnabledAsync(CancellationToken cancellationToken = default) =>
        await inner.GetStatusAsync(cancellationToken).ConfigureAwait(false) == LaunchAtLoginStatus.Enabled;

    /// <summary>
    /// Returns the status the service reports after the change, not the requested value. A request
    /// to enable therefore yields true only if the service confirms Enabled.
    /// </summary>
    public async ValueTask<bool> SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        await inner.SetEnabledAsync(enabled, cancellationToken).ConfigureAwait(false) == LaunchAtLoginStatus.Enabled;
}

internal sealed class JoinActivationRuntimeAdapter(Platform.Activation.ActivationUriPolicy policy) : IJoinActivationRuntime {
    /// <summary>
    /// Parsing runs synchronously and the result is wrapped in a completed ValueTask. A URI that
    /// the parser rejects under the policy yields null instead of throwing.
    /// </summary>
    public ValueTask<JoinPrefill?> ParseJoinAsync(Uri activationUri, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var parsed = Platform.Activation.ActivationUriParser.TryParseJoin(activationUri, policy, out var join);
        return ValueTask.FromResult(parsed ? new JoinPrefill(join.Identifier, join.InviteCode) : null);
    }
}

internal sealed class ProfileImageRuntimeAdapter : IProfileImageRuntime {
    /// <summary>
    /// Sends the raw bytes with the given content type and returns only the user from the upload
    /// result.
    /// </summary>
    public async ValueTask<KnockUser> UploadAsync(IKnockApiClient api, ReadOnlyMemory<byte> content, string contentType, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(api);
        var result = await api.UploadCurrentUserAvatarAsync(content, contentType, cancellationToken).ConfigureAwait(false);
        return result.User;
    }

    /// <summary>
    /// Asks the API to reset the current user's avatar and returns the updated user from the
    /// result.
    /// </summary>
    public async ValueTask<KnockUser> ResetAsync(IKnockApiClient api, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(api);
        var result = await api.ResetCurrentUserAvatarAsync(cancellationToken).ConfigureAwait(false);
        return result.User;
    }
}

internal sealed record LegacyElectronCredential(string AccessToken, string UserId, string DeviceId);

internal sealed record AcceptedTaskOutboxDocument(IReadOnlyList<AcceptedTaskOutboxItem> Items);
