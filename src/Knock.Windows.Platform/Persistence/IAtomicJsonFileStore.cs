/*
 * Declares asynchronous load and save of a single reference-type value; load may yield null.
 */
namespace Knock.Windows.Platform.Persistence;

public interface IAtomicJsonFileStore<T>
    where T : class
{
    ValueTask<T?> LoadAsync(CancellationToken cancellationToken = default);

    ValueTask SaveAsync(T value, CancellationToken cancellationToken = default);
}
