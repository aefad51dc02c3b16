/*
 * Declares asynchronous read, write and clear of a single string credential; a read may yield
 * null.
 */
namespace Knock.Windows.Platform.Persistence;

public interface ICredentialStore
{
    ValueTask<string?> ReadAsync(CancellationToken cancellationToken = default);

    ValueTask WriteAsync(string credential, CancellationToken cancellationToken = default);

    ValueTask ClearAsync(CancellationToken cancellationToken = default);
}
