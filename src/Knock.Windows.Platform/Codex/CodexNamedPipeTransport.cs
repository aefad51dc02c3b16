/*
 * Connects to a local named pipe, writes length-prefixed JSON frames and streams decoded JSON
 * documents back to a single reader. ConnectAsync publishes the pipe under the lifecycle gate.
 * SendAsync serializes writes behind a separate write gate. ReadAllAsync feeds raw chunks into a
 * CodexPipeFrameDecoder. ConnectAsync, SendAsync, CloseAsync and each read inside ReadAllAsync
 * hold an OperationLease that counts them as active. DisposeAsync marks the transport as
 * disposing, cancels pending waits, closes the pipe and disposes the semaphores only after that
 * count drops to zero. Sending or reading before ConnectAsync succeeds throws
 * InvalidOperationException.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace Knock.Windows.Platform.Codex;

/// <summary>
/// Owns the Codex Desktop named-pipe connection and its framed read/write operations.
/// </summary>
public sealed class CodexNamedPipeTransport : IAsyncDisposable
{
    public const string ServerName = ".";
    public const string PipeName = "codex-ipc";
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(15);

    private readonly string _pipeName;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _disposeCancellation = new();
    private readonly TaskCompletionSource<bool> _disposeCompletion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _operationGate = new();
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Created only when DisposeAsync finds active operations, and completed by ExitOperation when
    /// the last lease is released.
    /// </summary>
    private TaskCompletionSource<bool>? _operationsDrained;
    private int _activeOperations;
    /// <summary>
    /// Holds 1 while an enumeration of ReadAllAsync is running, which allows only one reader at a
    /// time.
    /// </summary>
    private int _readerActive;
    /// <summary>
    /// 0 means live, 1 means disposing and 2 means disposal finished; the change from 0 to 1
    /// happens only under _operationGate.
    /// </summary>
    private int _disposeState;

    public CodexNamedPipeTransport()
        : this(PipeName)
    {
    }

    internal CodexNamedPipeTransport(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
    }

    public bool IsConnected
    {
        get
        {
            // Once disposal has begun this reports false, even if the pipe object has not been
            // closed yet.
            if (Volatile.Read(ref _disposeState) != 0)
            {
                return false;
            }

            try
            {
                // CloseCoreAsync may dispose the pipe concurrently, which is why
                // ObjectDisposedException is treated as disconnected.
                return Volatile.Read(ref _pipe)?.IsConnected == true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }

    public async ValueTask ConnectAsync(
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = EnterOperation();
        // Linking to the dispose token lets DisposeAsync wake this call while it waits on the gate
        // or on the connect.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _disposeCancellation.Token);
        await _lifecycleGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            ThrowIfDisposing();
            // A second connect throws instead of replacing the pipe; CloseAsync must clear _pipe
            // first.
            if (Volatile.Read(ref _pipe) is not null)
            {
                throw new InvalidOperationException("The Codex named pipe is already connected or connecting.");
            }

            var candidate = new NamedPipeClientStream(
                ServerName,
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                TokenImpersonationLevel.Identification);
            // A caller cancel, a dispose or the timeout each stop the connect; a null timeout
            // gives 15 seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            deadline.CancelAfter(timeout ?? DefaultConnectTimeout);
            try
            {
                await candidate.ConnectAsync(deadline.Token).ConfigureAwait(false);
                candidate.ReadMode = PipeTransmissionMode.Byte;
                // Disposal may have started during the connect wait, so the pipe is checked again
                // before it is published; the catch below then disposes it.
                ThrowIfDisposing();
                Volatile.Write(ref _pipe, candidate);
            }
            catch
            {
                // A candidate that was never published has no other owner, so it is released here
                // on every failure.
                await candidate.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async ValueTask SendAsync(
        JsonElement message,
        CancellationToken cancellationToken = default)
    {
        using var operation = EnterOperation();
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _disposeCancellation.Token);
        // Encoding before taking the gate lets validation errors throw without waiting, and keeps
        // the gate held only for the I/O.
        var frame = CodexPipeFrameCodec.Encode(message);

        // The write gate keeps the bytes of concurrent frames from interleaving on the pipe.
        await _writeGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            var pipe = ConnectedPipe();
            await pipe.WriteAsync(frame, lifetime.Token).ConfigureAwait(false);
            await pipe.FlushAsync(lifetime.Token).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async IAsyncEnumerable<JsonDocument> ReadAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // Async iterators start running on the first MoveNextAsync, so a second concurrent
        // enumeration throws at that point and not at the call.
        if (Interlocked.Exchange(ref _readerActive, 1) != 0)
        {
            throw new InvalidOperationException("Only one Codex named-pipe reader is allowed.");
        }

        var decoder = new CodexPipeFrameDecoder();
        // The decoder copies each chunk, so this 64 KiB buffer can be reused for every read.
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                int count;
                // The lease covers only the read itself, so a consumer that holds a yielded
                // document does not keep DisposeAsync waiting.
                using (var operation = EnterOperation())
                using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, _disposeCancellation.Token))
                {
                    count = await ConnectedPipe().ReadAsync(buffer, lifetime.Token)
                        .ConfigureAwait(false);
                }

                // A zero-byte read means the server end closed the pipe.
                if (count == 0)
                {
                    throw new EndOfStreamException("Codex Desktop closed the named pipe.");
                }

                // A chunk may finish zero, one or several frames; partial frames stay buffered in
                // the decoder until later chunks arrive.
                var messages = decoder.Append(buffer.AsSpan(0, count));
                var yielded = 0;
                try
                {
                    while (yielded < messages.Count)
                    {
                        yield return messages[yielded++];
                    }
                }
                finally
                {
                    // If the consumer stops early, the documents not yet handed out are disposed
                    // here; documents already yielded belong to the caller.
                    while (yielded < messages.Count)
                    {
                        messages[yielded].Dispose();
                        yielded++;
                    }
                }
            }
        }
        finally
        {
            // Clears the buffered bytes and releases the reader flag so that a new enumeration can
            // start.
            decoder.Reset();
            Array.Clear(buffer);
            Volatile.Write(ref _readerActive, 0);
        }
    }

    public async ValueTask CloseAsync(CancellationToken cancellationToken = default)
    {
        using var operation = EnterOperation();
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _disposeCancellation.Token);
        await CloseCoreAsync(lifetime.Token).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        Task operationsDrained;
        var owner = false;
        Task result;

        // The lock elects exactly one owner to perform disposal; later callers only wait for the
        // owner's outcome.
        lock (_operationGate)
        {
            if (_disposeState != 0)
            {
                // Concurrent or repeated calls await the same completion, so they see the owner's
                // success or first exception.
                result = _disposeCompletion.Task;
                operationsDrained = Task.CompletedTask;
            }
            else
            {
                owner = true;
                _disposeState = 1;
                result = Task.CompletedTask;
                if (_activeOperations == 0)
                {
                    operationsDrained = Task.CompletedTask;
                }
                else
                {
                    // This is created under the lock so that ExitOperation, which also takes the
                    // lock, always sees it once _disposeState is set.
                    _operationsDrained = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    operationsDrained = _operationsDrained.Task;
                }
            }
        }

        if (!owner)
        {
            await result.ConfigureAwait(false);
            return;
        }

        Exception? disposalError = null;
        try
        {
            try
            {
                // Cancelling first wakes operations blocked on gate waits or pipe I/O so that they
                // can release their leases.
                _disposeCancellation.Cancel();
            }
            catch (Exception exception)
            {
                disposalError = exception;
            }

            try
            {
                // The dispose token is already cancelled, so CloseCoreAsync gets None to keep its
                // gate wait from throwing at once.
                await CloseCoreAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                disposalError ??= exception;
            }

            try
            {
                // The semaphores are disposed only after every lease is gone, because in-flight
                // operations still call Release in their finally blocks.
                await operationsDrained.ConfigureAwait(false);
                _writeGate.Dispose();
                _lifecycleGate.Dispose();
                _disposeCancellation.Dispose();
            }
            catch (Exception exception)
            {
                disposalError ??= exception;
            }
        }
        finally
        {
            // State 2 is set even when disposal failed, and waiting callers receive the first
            // recorded error.
            Volatile.Write(ref _disposeState, 2);
            if (disposalError is null)
            {
                _disposeCompletion.TrySetResult(true);
            }
            else
            {
                _disposeCompletion.TrySetException(disposalError);
            }
        }

        if (disposalError is not null)
        {
            // Rethrows the first error with its original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                disposalError).Throw();
        }
    }

    private async ValueTask CloseCoreAsync(CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Taking the pipe out atomically makes a second close a no-op and lets later readers
            // see null.
            var pipe = Interlocked.Exchange(ref _pipe, null);
            if (pipe is not null)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private OperationLease EnterOperation()
    {
        lock (_operationGate)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            // The checked increment throws OverflowException instead of wrapping around.
            _activeOperations = checked(_activeOperations + 1);
            return new OperationLease(this);
        }
    }

    private void ExitOperation()
    {
        TaskCompletionSource<bool>? drained = null;
        lock (_operationGate)
        {
            _activeOperations--;
            // The drain is signalled only after disposal has begun; _operationsDrained is null
            // while no disposal is waiting.
            if (_activeOperations == 0 && _disposeState != 0)
            {
                drained = _operationsDrained;
            }
        }

        drained?.TrySetResult(true);
    }

    private NamedPipeClientStream ConnectedPipe()
    {
        ThrowIfDisposing();
        var pipe = Volatile.Read(ref _pipe);
        // A null pipe and a disconnected pipe are both rejected.
        if (pipe?.IsConnected != true)
        {
            throw new InvalidOperationException("The Codex named pipe is not connected.");
        }

        return pipe;
    }

    private void ThrowIfDisposing()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
    }

    private sealed class OperationLease(CodexNamedPipeTransport owner) : IDisposable
    {
        public void Dispose()
        {
            // Swapping the owner to null makes Dispose idempotent, so a lease disposed twice
            // decrements the count only once.
            Interlocked.Exchange(ref owner, null)?.ExitOperation();
        }
    }
}
