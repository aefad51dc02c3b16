using System.Security.Cryptography;
using System.Text;
using Knock.Windows.Platform.Persistence;

namespace Knock.Windows.Platform.Security;

/// <summary>
/// Keeps the device credential in a per-user file, protected with DPAPI unless insecure storage is chosen.
/// </summary>
public sealed class ProtectedCredentialStore : ICredentialStore, IDisposable
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Knock.Windows.Credential");
    private readonly AtomicJsonFileStore<StoredCredential> _store;
    private readonly bool _insecureStorage;

    public ProtectedCredentialStore(string path, bool insecureStorage)
    {
        _store = new AtomicJsonFileStore<StoredCredential>(path, new System.Text.Json.JsonSerializerOptions());
        _insecureStorage = insecureStorage;
    }

    public async ValueTask<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (stored is null)
        {
            return null;
        }

        var bytes = Convert.FromBase64String(stored.Value);
        return Encoding.UTF8.GetString(stored.Protected ? Unprotect(bytes) : bytes);
    }

    public ValueTask WriteAsync(string credential, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credential);
        var bytes = Encoding.UTF8.GetBytes(credential);
        return _store.SaveAsync(
            new StoredCredential(Convert.ToBase64String(_insecureStorage ? bytes : Protect(bytes)), !_insecureStorage),
            cancellationToken);
    }

    public ValueTask ClearAsync(CancellationToken cancellationToken = default) => _store.DeleteAsync(cancellationToken);

    public void Dispose() => _store.Dispose();

    private static byte[] Protect(byte[] bytes) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser)
            : throw new PlatformNotSupportedException("DPAPI is not available; the credential needs insecure storage here.");

    private static byte[] Unprotect(byte[] bytes) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser)
            : throw new PlatformNotSupportedException("DPAPI is not available to read this credential.");

    private sealed record StoredCredential(string Value, bool Protected);
}
