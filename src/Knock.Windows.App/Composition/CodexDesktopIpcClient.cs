/*
 * Drives turns on conversation threads that belong to other clients on a named-pipe message bus,
 * matching each reply to its request by request id. The turn and handoff calls first get a target
 * client id from WaitForOwnerAsync, then send a request or a targeted broadcast to it. Each
 * connection is a numbered generation: EnsureConnectedAsync opens the pipe, starts a read loop,
 * sends initialize to learn this client's id, and re-announces every followed thread. The read
 * loop fills shared dictionaries of pending requests, thread owners and conversation snapshots,
 * and stamps each entry with its generation. When a connection fails or is replaced,
 * InvalidateConnectionAsync cancels it, faults its pending requests and drops its owners and
 * snapshots, so no state outlives its pipe.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Knock.Windows.Platform.Codex;

namespace Knock.Windows.App.Composition;

internal sealed partial class CodexDesktopIpcClient : IAsyncDisposable
{
    /// <summary>
    /// Total budget for one request, covering both connecting and waiting for the reply;
    /// SendRequestAsync turns it into a Stopwatch deadline.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan OwnerTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan OwnerProbeInterval = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Serializes connection setup, so concurrent callers that find no ready connection open only
    /// one pipe; the fast path in EnsureConnectedAsync reads _connection without taking it.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Requests waiting for a response, keyed by the GUID request id sent on the wire; each entry
    /// records its generation, so a reply arriving on another connection is ignored and a failed
    /// connection faults only its own requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRequest> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// For each conversation id, the client id that last broadcast a snapshot for it, stamped with
    /// the generation it arrived on; cleared per generation on invalidation and per client when a
    /// disconnected status arrives.
    /// </summary>
    private readonly ConcurrentDictionary<string, OwnerLease> _owners = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest conversation state per conversation id with its revision; the handoff builds the next
    /// revision from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SnapshotLease> _snapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Threads this client declares it follows, always read or changed under _followGate because
    /// HashSet is not thread-safe; replayed as following=true after each reconnect, answered on
    /// status requests, and withdrawn on dispose.
    /// </summary>
    private readonly HashSet<string> _followedThreads = new(StringComparer.Ordinal);
    private readonly object _followGate = new();
    /// <summary>
    /// Set inside the read loop and carried through the async flow, so SendAsync can tell whether
    /// it runs on that loop for the same connection; a failed send from there must not await the
    /// reader it is part of.
    /// </summary>
    private readonly AsyncLocal<ConnectionGeneration?> _readingConnection = new();
    /// <summary>
    /// Current generation, or null; read and swapped only through Volatile and Interlocked, so
    /// readers that take no lock see a whole reference.
    /// </summary>
    private ConnectionGeneration? _connection;
    /// <summary>
    /// Incremented atomically to number each new connection, so the first connection is generation
    /// 1.
    /// </summary>
    private long _nextGeneration;
    /// <summary>
    /// Set by DisposeAsync; after that, EnsureConnectedAsync refuses to connect again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// True only when the current connection holds an owner lease for the thread recorded on that
    /// same generation; it neither waits nor connects.
    /// </summary>
    public bool HasOwner(string threadId) => TryGetOwner(threadId, out _);

    /// <summary>
    /// Validates the input, gets the owner, then sends thread-follower-start-turn targeted at that
    /// client. The delivery id doubles as the client turn id, and the room id travels as an
    /// extension variable. The turn id in the response is whatever FindTurnId finds in the result,
    /// and may be null; Steered is false.
    /// </summary>
    public async Task<VisibleTurnResponse> StartTurnAsync(
        VisibleTurnRequest input,
        CancellationToken cancellationToken = default)
    {
        Validate(input);
        var owner = await WaitForOwnerAsync(input.ThreadId, cancellationToken).ConfigureAwait(false);
        // approvalPolicy goes out as an explicit JSON null rather than being left out; the cast
        // gives that anonymous member a type.
        var result = await SendRequestAsync(
                "thread-follower-start-turn",
                new
                {
                    conversationId = input.ThreadId,
                    turnStartParams = new
                    {
                        clientTurnId = input.DeliveryId,
                        input = TextInput(input.Prompt),
                        cwd = input.WorkingDirectory,
                        visible = true,
                        approvalPolicy = (object?)null,
                        extensionVariables = new Dictionary<string, string>
                        {
                            ["knock_room_id"] = input.RoomId,
                        },
                    },
                },
                owner,
                cancellationToken)
            .ConfigureAwait(false);
        return new(FindTurnId(result), Steered: false);
    }

    /// <summary>
    /// Tries to steer the turn already running on the thread with the new prompt, and repeats
    /// prompt, directory and room id in restoreMessage. If the peer answers with an error that
    /// IsInactiveTurnError recognises, there is no turn to steer, so the same input is sent again
    /// as a fresh turn. That fallback validates the input and waits for the owner a second time.
    /// </summary>
    public async Task<VisibleTurnResponse> ContinueTurnAsync(
        VisibleTurnRequest input,
        CancellationToken cancellationToken = default)
    {
        Validate(input);
        var owner = await WaitForOwnerAsync(input.ThreadId, cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await SendRequestAsync(
                    "thread-follower-steer-turn",
                    new
                    {
                        conversationId = input.ThreadId,
                        clientTurnId = input.DeliveryId,
                        input = TextInput(input.Prompt),
                        collaborationMode = (object?)null,
                        restoreMessage = new
                        {
                            id = input.DeliveryId,
                            text = input.Prompt,
                            context = new
                            {
                                prompt = input.Prompt,
                                addedFiles = Array.Empty<object>(),
                                fileAttachments = Array.Empty<object>(),
                                ideContext = (object?)null,
                                imageAttachments = Array.Empty<object>(),
                                localEnvironmentPath = new[] { input.WorkingDirectory },
                            },
                            cwd = input.WorkingDirectory,
                            createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            extensionVariables = new Dictionary<string, string>
                            {
                                ["knock_room_id"] = input.RoomId,
                            },
                        },
                    },
                    owner,
                    cancellationToken)
                .ConfigureAwait(false);
            return new(FindTurnId(result), Steered: true);
        }
        catch (CodexDesktopIpcException exception) when (IsInactiveTurnError(exception.Message))
        {
            // Timeouts also arrive as this exception type, but a message such as
            // "thread-follower-steer-turn timed out." contains none of the matched phrases, so it
            // propagates instead of starting a new turn.
            return await StartTurnAsync(input, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rewrites the cached snapshot of a thread into a projectless workspace and pushes it back to
    /// the owner as the next revision. A snapshot is needed from the current generation with an
    /// object state; a missing, stale or non-object one fails with snapshot-unavailable.
    /// </summary>
    public async Task HandoffProjectlessWorkspaceAsync(
        ProjectlessHandoff input,
        CancellationToken cancellationToken = default)
    {
        var owner = await WaitForOwnerAsync(input.ThreadId, cancellationToken).ConfigureAwait(false);
        // Throws not-connected instead of connecting, because invalidation drops the snapshots of
        // an old generation and a new one starts with none.
        var connection = CurrentReadyConnection();
        if (!_snapshots.TryGetValue(input.ThreadId, out var snapshot) ||
            snapshot.Generation != connection.Number ||
            snapshot.State.ValueKind != JsonValueKind.Object)
        {
            throw new CodexDesktopIpcException(
                $"Codex returned no conversation snapshot for task {input.ThreadId}.",
                "snapshot-unavailable");
        }

        // Copies every top-level property, cloning each value so it outlives the cached element,
        // then overwrites or adds the four workspace fields; all other properties pass through
        // unchanged.
        var state = snapshot.State.EnumerateObject().ToDictionary(
            static property => property.Name,
            static property => property.Value.Clone(),
            StringComparer.Ordinal);
        state["cwd"] = JsonSerializer.SerializeToElement(input.WorkingDirectory);
        state["workspaceKind"] = JsonSerializer.SerializeToElement("projectless");
        state["workspaceBrowserRoot"] = JsonSerializer.SerializeToElement(input.WorkspaceRoot);
        state["projectlessOutputDirectory"] = JsonSerializer.SerializeToElement(input.OutputDirectory);

        // checked raises OverflowException at int.MaxValue instead of wrapping to a negative
        // revision; for example, cached revision 7 yields 8, which is both cached and broadcast.
        var revision = checked(snapshot.Revision + 1);
        var frozenState = JsonSerializer.SerializeToElement(state);
        // The cache is updated before the send; if the write fails, SendAsync invalidates the
        // connection, and that removes this entry along with the rest of the generation.
        _snapshots[input.ThreadId] = new(frozenState, revision, connection.Number);
        // Sent as a broadcast targeted at the owner, not as a request, so no reply is awaited.
        await SendAsync(
                connection,
                new
                {
                    type = "broadcast",
                    method = "thread-stream-state-changed",
                    version = MethodVersion("thread-stream-state-changed"),
                    sourceClientId = RequireClientId(connection),
                    targetClientIds = new[] { owner },
                    @params = new
                    {
                        hostId = "local",
                        conversationId = input.ThreadId,
                        change = new
                        {
                            type = "snapshot",
                            revision,
                            conversationState = state,
                        },
                    },
                },
                cancellationToken)
            .ConfigureAwait(false);

        // Ordered pipe writes stand in for application acks. Holding the original
        // capability briefly lets Codex apply the snapshot before work starts.
        await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at once on a second call. Takes and clears the followed set, then tells peers
    /// following=false for each thread. Stops at the first failure, or at once when no connection
    /// exists. Finally tears down the current connection, which faults its pending requests with
    /// ObjectDisposedException, and disposes the gate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        string[] followed;
        lock (_followGate)
        {
            followed = _followedThreads.ToArray();
            _followedThreads.Clear();
        }
        // One token for all unfollow messages, so the whole loop shares a single one-second
        // budget.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var connection = Volatile.Read(ref _connection);
        foreach (var threadId in followed)
        {
            try
            {
                if (connection is null)
                {
                    break;
                }
                // Uses the connection read once before the loop; if a send fails, SendAsync has
                // already invalidated it, so the remaining threads are skipped.
                await SendFollowingAsync(connection, threadId, false, null, deadline.Token)
                    .ConfigureAwait(false);
            }
            catch
            {
                break;
            }
        }

        await ResetConnectionAsync(new ObjectDisposedException(nameof(CodexDesktopIpcClient)))
            .ConfigureAwait(false);
        _connectGate.Dispose();
    }

    /// <summary>
    /// Returns the current connection when it is connected and initialized. Otherwise it takes
    /// _connectGate and checks again, because another caller may have connected meanwhile. Then it
    /// invalidates any unusable connection and builds a new generation. The deadline is the
    /// Stopwatch timestamp shared with the caller's request.
    /// </summary>
    private async Task<ConnectionGeneration> EnsureConnectedAsync(
        long deadline,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var connection = Volatile.Read(ref _connection);
        if (IsReady(connection))
        {
            return connection!;
        }

        await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            connection = Volatile.Read(ref _connection);
            if (IsReady(connection))
            {
                return connection!;
            }
            if (connection is not null)
            {
                await InvalidateConnectionAsync(
                        connection,
                        new CodexDesktopIpcException("Codex IPC connection was not usable.", "not-connected"))
                    .ConfigureAwait(false);
            }

            ThrowIfExpired(deadline, cancellationToken);
            var transport = new CodexNamedPipeTransport();
            ConnectionGeneration? created = null;
            try
            {
                await transport.ConnectAsync(Remaining(deadline), cancellationToken).ConfigureAwait(false);
                // Published and given its reader before initialize, because sending checks
                // EnsureCurrent against _connection and only the read loop can deliver the
                // initialize response.
                created = new(Interlocked.Increment(ref _nextGeneration), transport);
                Volatile.Write(ref _connection, created);
                created.Reader = ReadLoopAsync(created);

                // initialize is the only request allowed without a client id; its result supplies
                // the id that every later message carries as sourceClientId. Until that id is
                // stored, IsReady stays false, so fast-path callers fall through to the gate and
                // wait.
                var result = await SendRequestOnConnectionAsync(
                        created,
                        "initialize",
                        new { clientType = "knock-desktop" },
                        targetClientId: null,
                        deadline,
                        cancellationToken)
                    .ConfigureAwait(false);
                var clientId = StringProperty(result, "clientId");
                if (string.IsNullOrWhiteSpace(clientId))
                {
                    throw new InvalidDataException("Codex IPC initialize returned no client id.");
                }
                Volatile.Write(ref created.ClientId, clientId);

                // The set is copied under the lock so the sends happen outside it; each followed
                // thread is then announced on the new connection.
                string[] followed;
                lock (_followGate)
                {
                    followed = _followedThreads.ToArray();
                }
                foreach (var threadId in followed)
                {
                    await SendFollowingAsync(created, threadId, true, null, cancellationToken)
                        .ConfigureAwait(false);
                }

                return created;
            }
            catch (Exception exception)
            {
                // Any failure, including a missing client id, tears down what was built: a
                // published generation through InvalidateConnectionAsync, which also disposes its
                // transport and waits for its reader, or only the transport when the pipe never
                // connected.
                if (created is not null)
                {
                    await InvalidateConnectionAsync(created, exception).ConfigureAwait(false);
                }
                else
                {
                    await transport.DisposeAsync().ConfigureAwait(false);
                }
                throw;
            }
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Wraps one request in a RequestTimeout deadline and a linked token that fires when the
    /// deadline passes. A timeout means the caller's token is not cancelled but the linked one
    /// fired or the deadline passed. It invalidates the connection and is reported as
    /// request-timeout. Any other exception propagates unchanged, including the caller's own
    /// cancellation.
    /// </summary>
    private async Task<JsonElement> SendRequestAsync(
        string method,
        object? parameters,
        string? targetClientId,
        CancellationToken cancellationToken)
    {
        var deadline = CreateDeadline(RequestTimeout);
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestCancellation.CancelAfter(Remaining(deadline));
        ConnectionGeneration? connection = null;

        try
        {
            connection = await EnsureConnectedAsync(deadline, requestCancellation.Token).ConfigureAwait(false);
            return await SendRequestOnConnectionAsync(
                    connection,
                    method,
                    parameters,
                    targetClientId,
                    deadline,
                    requestCancellation.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            !cancellationToken.IsCancellationRequested &&
            (requestCancellation.IsCancellationRequested || IsExpired(deadline)))
        {
            // Null here means the timeout struck while still connecting; whatever is current,
            // possibly a half-built generation, is invalidated instead.
            connection ??= Volatile.Read(ref _connection);
            if (connection is not null)
            {
                await InvalidateConnectionAsync(connection, exception).ConfigureAwait(false);
            }
            throw new CodexDesktopIpcException($"{method} timed out.", "request-timeout");
        }
    }

    /// <summary>
    /// Registers a completion under a fresh GUID before writing, so a fast response always finds
    /// its entry. Then sends the request envelope and waits for the reply set by HandleMessageAsync
    /// or the fault set by FailPending. The finally removes the entry on every path, cancellation
    /// included.
    /// </summary>
    private async Task<JsonElement> SendRequestOnConnectionAsync(
        ConnectionGeneration connection,
        string method,
        object? parameters,
        string? targetClientId,
        long deadline,
        CancellationToken cancellationToken)
    {
        EnsureCurrent(connection);
        var sourceClientId = Volatile.Read(ref connection.ClientId);
        if (!method.Equals("initialize", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(sourceClientId))
        {
            throw new CodexDesktopIpcException("Codex IPC is not initialized.", "not-initialized");
        }
        ThrowIfExpired(deadline, cancellationToken);

        var requestId = Guid.NewGuid().ToString();
        var completion = new TaskCompletionSource<JsonElement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var pending = new PendingRequest(connection.Number, completion);
        if (!_pending.TryAdd(requestId, pending))
        {
            throw new InvalidOperationException("A duplicate Codex IPC request id was generated.");
        }

        try
        {
            var request = new Dictionary<string, object?>
            {
                ["type"] = "request",
                ["requestId"] = requestId,
                ["method"] = method,
                ["version"] = MethodVersion(method),
                ["params"] = parameters,
                ["timeoutMs"] = RemainingMilliseconds(deadline),
            };
            if (sourceClientId is not null)
            {
                request["sourceClientId"] = sourceClientId;
            }
            if (targetClientId is not null)
            {
                request["targetClientId"] = targetClientId;
            }

            await SendAsync(connection, request, cancellationToken).ConfigureAwait(false);
            var element = await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            // A reply that arrives after the deadline is still treated as a timeout.
            ThrowIfExpired(deadline, cancellationToken);
            return element;
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Handles each message in turn for the lifetime of one generation. Cancellation of this
    /// generation's own token returns quietly, but the finally still runs. Every exit therefore
    /// invalidates the connection, with EndOfStreamException when there was no other failure.
    /// readerOrigin is true so that cleanup does not await this very task.
    /// </summary>
    private async Task ReadLoopAsync(ConnectionGeneration connection)
    {
        Exception? failure = null;
        _readingConnection.Value = connection;
        try
        {
            await foreach (var document in connection.Transport.ReadAllAsync(connection.Cancellation.Token)
                               .ConfigureAwait(false))
            {
                // The document is disposed after handling, so anything kept from it must be
                // cloned.
                using (document)
                {
                    // Messages still buffered from a superseded or disconnected pipe throw here
                    // and end the loop.
                    EnsureCurrent(connection);
                    await HandleMessageAsync(
                            connection,
                            document.RootElement,
                            connection.Cancellation.Token)
                        .ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (connection.Cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            var terminalFailure = failure ?? new EndOfStreamException("Codex IPC connection closed.");
            await InvalidateConnectionAsync(connection, terminalFailure, readerOrigin: true)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Dispatches on the message type; any malformed or unknown message throws, which ends the read
    /// loop and invalidates the connection.
    /// </summary>
    private async Task HandleMessageAsync(
        ConnectionGeneration connection,
        JsonElement message,
        CancellationToken cancellationToken)
    {
        var type = StringProperty(message, "type");
        if (type == "response")
        {
            var requestId = StringProperty(message, "requestId")
                ?? throw new InvalidDataException("Codex IPC response omitted its request id.");
            var resultType = StringProperty(message, "resultType");
            if (resultType is not ("success" or "error"))
            {
                throw new InvalidDataException("Codex IPC response had an invalid result type.");
            }

            // An id no longer pending, for example one already timed out and removed, is ignored,
            // as is a reply to a request from another generation; TryRemove lets only one path,
            // this or FailPending, complete the entry.
            if (_pending.TryGetValue(requestId, out var pending) &&
                pending.Generation == connection.Number &&
                _pending.TryRemove(requestId, out pending))
            {
                if (resultType == "success")
                {
                    // A missing result resolves to a JSON null element; the result is cloned
                    // because its document is disposed after this handler.
                    pending.Completion.TrySetResult(
                        message.TryGetProperty("result", out var result)
                            ? result.Clone()
                            : JsonSerializer.SerializeToElement((object?)null));
                }
                else if (resultType == "error")
                {
                    var error = StringProperty(message, "error") ?? "Codex IPC request failed.";
                    pending.Completion.TrySetException(new CodexDesktopIpcException(error, error));
                }
            }
            return;
        }

        if (type == "broadcast")
        {
            await HandleBroadcastAsync(connection, message, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Discovery requests always get canHandle=false.
        if (type == "client-discovery-request")
        {
            var requestId = StringProperty(message, "requestId")
                ?? throw new InvalidDataException("Codex IPC discovery request omitted its request id.");
            // Knock owns no local Codex session and therefore declines all discoveries.
            await SendAsync(
                    connection,
                    new
                    {
                        type = "client-discovery-response",
                        requestId,
                        response = new { canHandle = false },
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Requests addressed to this client always get a no-handler-for-request error, so the
        // sender is not left waiting.
        if (type == "request")
        {
            var requestId = StringProperty(message, "requestId")
                ?? throw new InvalidDataException("Codex IPC request omitted its request id.");
            await SendAsync(
                    connection,
                    new
                    {
                        type = "response",
                        requestId,
                        resultType = "error",
                        error = "no-handler-for-request",
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        throw new InvalidDataException("Codex IPC sent an unknown message type.");
    }

    /// <summary>
    /// Acts on three broadcast methods and ignores any other, unlike unknown message types; even an
    /// ignored broadcast must carry object params or it throws and drops the connection.
    /// </summary>
    private async Task HandleBroadcastAsync(
        ConnectionGeneration connection,
        JsonElement message,
        CancellationToken cancellationToken)
    {
        var method = StringProperty(message, "method");
        if (!message.TryGetProperty("params", out var parameters) ||
            parameters.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Codex IPC broadcast omitted its parameters.");
        }

        // A snapshot broadcast both caches the state and makes its sender the owner of that
        // conversation for this generation.
        if (method == "thread-stream-state-changed")
        {
            var conversationId = StringProperty(parameters, "conversationId");
            var sourceClientId = StringProperty(message, "sourceClientId");
            if (conversationId is null ||
                sourceClientId is null ||
                !parameters.TryGetProperty("change", out var change) ||
                StringProperty(change, "type") != "snapshot")
            {
                throw new InvalidDataException("Codex IPC sent an invalid thread snapshot broadcast.");
            }
            // The revision must be a JSON number that fits in int; anything else is rejected as
            // missing.
            if (!change.TryGetProperty("revision", out var revisionElement) ||
                !revisionElement.TryGetInt32(out var revision))
            {
                throw new InvalidDataException("Codex IPC thread snapshot omitted its revision.");
            }
            if (change.TryGetProperty("conversationState", out var state) &&
                state.ValueKind == JsonValueKind.Object)
            {
                _snapshots[conversationId] = new(state.Clone(), revision, connection.Number);
            }
            else
            {
                throw new InvalidDataException("Codex IPC thread snapshot omitted its conversation state.");
            }
            _owners[conversationId] = new(sourceClientId, connection.Number);
            return;
        }

        // Another client asks who follows a thread; when it is in the followed set, the answer is
        // a following=true broadcast sent to that client alone.
        if (method == "thread-stream-following-status-requested")
        {
            var conversationId = StringProperty(parameters, "conversationId");
            var sourceClientId = StringProperty(message, "sourceClientId");
            bool following;
            lock (_followGate)
            {
                following = conversationId is not null && _followedThreads.Contains(conversationId);
            }
            if (following && conversationId is not null && sourceClientId is not null)
            {
                await SendFollowingAsync(
                        connection,
                        conversationId,
                        true,
                        [sourceClientId],
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            return;
        }

        // When a client disconnects, each conversation it owned on this generation loses its owner
        // lease; its cached snapshots stay.
        if (method == "client-status-changed" &&
            StringProperty(parameters, "status") == "disconnected")
        {
            var clientId = StringProperty(parameters, "clientId");
            if (clientId is null)
            {
                return;
            }
            foreach (var owner in _owners.ToArray())
            {
                if (owner.Value.Generation == connection.Number &&
                    owner.Value.ClientId == clientId)
                {
                    RemoveExact(_owners, owner.Key, owner.Value);
                }
            }
        }
    }

    /// <summary>
    /// With targets null the broadcast carries no targetClientIds; otherwise it goes only to the
    /// listed clients. RequireClientId throws not-initialized before any write if the connection
    /// has no id yet.
    /// </summary>
    private Task SendFollowingAsync(
        ConnectionGeneration connection,
        string threadId,
        bool following,
        string[]? targets,
        CancellationToken cancellationToken)
    {
        var message = new Dictionary<string, object?>
        {
            ["type"] = "broadcast",
            ["method"] = "thread-stream-following-changed",
            ["version"] = MethodVersion("thread-stream-following-changed"),
            ["sourceClientId"] = RequireClientId(connection),
            ["params"] = new
            {
                hostId = "local",
                conversationId = threadId,
                following,
            },
        };
        if (targets is not null)
        {
            message["targetClientIds"] = targets;
        }
        return SendAsync(connection, message, cancellationToken);
    }

    /// <summary>
    /// Checks that the generation is still current, then serializes and writes one message; a write
    /// failure invalidates that connection before rethrowing.
    /// </summary>
    private async Task SendAsync(
        ConnectionGeneration connection,
        object message,
        CancellationToken cancellationToken)
    {
        EnsureCurrent(connection);
        try
        {
            await connection.Transport.SendAsync(
                    JsonSerializer.SerializeToElement(message),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A reply sent by the read loop must not wait for that same loop to end.
            await InvalidateConnectionAsync(connection, exception, readerOrigin: _readingConnection.Value == connection)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Invalidates whichever generation is current, and does nothing when there is none.
    /// </summary>
    private Task ResetConnectionAsync(Exception? failure = null)
    {
        var connection = Volatile.Read(ref _connection);
        return connection is null
            ? Task.CompletedTask
            : InvalidateConnectionAsync(connection, failure);
    }

    /// <summary>
    /// May run many times and concurrently, from requests, sends, the reader and disposal. Every
    /// call detaches the generation if it is still current, cancels it and faults its pending
    /// requests. Only the call that claims CleanupStarted disposes the transport, awaits the reader
    /// and signals CleanupCompletion. Later callers outside the reader wait for that signal.
    /// </summary>
    private async Task InvalidateConnectionAsync(
        ConnectionGeneration connection,
        Exception? failure,
        bool readerOrigin = false)
    {
        // Clears _connection only if it still points at this generation, so invalidating a stale
        // generation never disturbs a newer one.
        var removedCurrent = Interlocked.CompareExchange(ref _connection, null, connection) == connection;
        try
        {
            connection.Cancellation.Cancel();
        }
        catch
        {
            // Disposal is still performed below.
        }
        FailPending(connection, failure);
        // Owners and snapshots are dropped here only when this generation was current; stale
        // entries are still removed after the transport closes below.
        if (removedCurrent)
        {
            RemoveGenerationState(connection.Number);
        }
        if (Interlocked.CompareExchange(ref connection.CleanupStarted, 1, 0) == 0)
        {
            try
            {
                await connection.Transport.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // The generation remains invalidated.
            }
            // The reader skips awaiting its own task, which could not complete while it waits.
            if (!readerOrigin)
            {
                try
                {
                    await connection.Reader.ConfigureAwait(false);
                }
                catch
                {
                    // Its failure was already applied to every pending request.
                }
            }

            // Reader completion may race the first guarded cleanup. Run it again after
            // the transport is closed so a late ownership lease cannot survive.
            RemoveGenerationState(connection.Number);
            connection.Cancellation.Dispose();
            connection.CleanupCompletion.TrySetResult(true);
        }
        else if (!readerOrigin)
        {
            await connection.CleanupCompletion.Task.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gives the id stored by initialize, but only for a connection that is still current;
    /// otherwise throws.
    /// </summary>
    private string RequireClientId(ConnectionGeneration connection)
    {
        EnsureCurrent(connection);
        return Volatile.Read(ref connection.ClientId)
            ?? throw new CodexDesktopIpcException("Codex IPC is not initialized.", "not-initialized");
    }

    /// <summary>
    /// Unlike EnsureConnectedAsync, never connects or waits.
    /// </summary>
    private ConnectionGeneration CurrentReadyConnection()
    {
        var connection = Volatile.Read(ref _connection);
        if (!IsReady(connection))
        {
            throw new CodexDesktopIpcException("Codex IPC is not connected.", "not-connected");
        }
        return connection!;
    }

    /// <summary>
    /// A generation counts as current only while it is the one in _connection and its pipe reports
    /// connected.
    /// </summary>
    private void EnsureCurrent(ConnectionGeneration connection)
    {
        if (!ReferenceEquals(Volatile.Read(ref _connection), connection) ||
            !connection.Transport.IsConnected)
        {
            throw new CodexDesktopIpcException(
                "Codex IPC connection is no longer current.",
                "not-connected");
        }
    }

    /// <summary>
    /// On failure the owner is an empty string, never null.
    /// </summary>
    private bool TryGetOwner(string threadId, out string owner)
    {
        var connection = Volatile.Read(ref _connection);
        if (connection is not null && TryGetOwner(threadId, connection, out owner))
        {
            return true;
        }
        owner = string.Empty;
        return false;
    }

    /// <summary>
    /// Requires both that the connection is still current and that the lease was recorded on it, so
    /// a lease from an earlier connection for the same thread is ignored.
    /// </summary>
    private bool TryGetOwner(
        string threadId,
        ConnectionGeneration connection,
        out string owner)
    {
        if (ReferenceEquals(Volatile.Read(ref _connection), connection) &&
            _owners.TryGetValue(threadId, out var lease) &&
            lease.Generation == connection.Number)
        {
            owner = lease.ClientId;
            return true;
        }
        owner = string.Empty;
        return false;
    }

    /// <summary>
    /// Faults each pending request of this generation with the given failure; exact-pair removal
    /// keeps a concurrent response or a repeated invalidation from completing the same entry twice.
    /// </summary>
    private void FailPending(ConnectionGeneration connection, Exception failure)
    {
        foreach (var pending in _pending.ToArray())
        {
            if (pending.Value.Generation == connection.Number &&
                RemoveExact(_pending, pending.Key, pending.Value))
            {
                pending.Value.Completion.TrySetException(failure);
            }
        }
    }

    /// <summary>
    /// Removes the owner and snapshot entries of one generation; an entry whose key was meanwhile
    /// given a newer value is left in place.
    /// </summary>
    private void RemoveGenerationState(long generation)
    {
        foreach (var owner in _owners.ToArray())
        {
            if (owner.Value.Generation == generation)
            {
                RemoveExact(_owners, owner.Key, owner.Value);
            }
        }
        foreach (var snapshot in _snapshots.ToArray())
        {
            if (snapshot.Value.Generation == generation)
            {
                RemoveExact(_snapshots, snapshot.Key, snapshot.Value);
            }
        }
    }

    /// <summary>
    /// Returns false when the key is absent or now holds a different value.
    /// </summary>
    private static bool RemoveExact<T>(
        ConcurrentDictionary<string, T> dictionary,
        string key,
        T value)
    {
        // A reader can fault while another disposal closes the pipe. Removing the exact
        // key-value pair ensures the winning caller completes precisely its own requests.
        return ((ICollection<KeyValuePair<string, T>>)dictionary).Remove(new(key, value));
    }

    /// <summary>
    /// Ready means the connection exists, its pipe is connected and initialize has stored a
    /// non-blank client id.
    /// </summary>
    private static bool IsReady(ConnectionGeneration? connection) =>
        connection is not null &&
        connection.Transport.IsConnected &&
        !string.IsNullOrWhiteSpace(Volatile.Read(ref connection.ClientId));

    /// <summary>
    /// Deadlines are Stopwatch timestamps, not wall-clock times; for example, 15 s at a frequency
    /// of 10,000,000 ticks per second adds 150,000,000 ticks.
    /// </summary>
    private static long CreateDeadline(TimeSpan timeout) =>
        checked(Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency));

    private static bool IsExpired(long deadline) =>
        Stopwatch.GetTimestamp() >= deadline;

    /// <summary>
    /// Clamped to zero once the deadline has passed, so CancelAfter and ConnectAsync never receive
    /// a negative span.
    /// </summary>
    private static TimeSpan Remaining(long deadline)
    {
        var ticks = deadline - Stopwatch.GetTimestamp();
        return ticks <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(ticks / (double)Stopwatch.Frequency);
    }

    /// <summary>
    /// Rounds up and clamps to 1 through int.MaxValue; 0.2 ms left gives 1, and an expired deadline
    /// also gives 1.
    /// </summary>
    private static int RemainingMilliseconds(long deadline) =>
        Math.Max(1, (int)Math.Min(int.MaxValue, Math.Ceiling(Remaining(deadline).TotalMilliseconds)));

    /// <summary>
    /// The caller's cancellation is checked first; an expired deadline also surfaces as
    /// OperationCanceledException, which SendRequestAsync reports as request-timeout.
    /// </summary>
    private static void ThrowIfExpired(long deadline, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsExpired(deadline))
        {
            throw new OperationCanceledException("The Codex IPC request deadline expired.", cancellationToken);
        }
    }

    /// <summary>
    /// The prompt is sent as a single text element with an empty text_elements list.
    /// </summary>
    private static object?[] TextInput(string prompt) =>
    [
        new { type = "text", text = prompt, text_elements = Array.Empty<object>() },
    ];

    /// <summary>
    /// Searches depth-first for a turn id. At an object it tries turnId, then turn.id, then each
    /// property value in order; at an array it tries each item. Scalars give null, and so does an
    /// empty search. For example, {data:{turn:{id:t1}}} yields t1 through the recursive step.
    /// </summary>
    private static string? FindTurnId(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            return StringProperty(value, "turnId")
                ?? (value.TryGetProperty("turn", out var turn)
                    ? StringProperty(turn, "id")
                    : null)
                ?? value.EnumerateObject()
                    .Select(static property => FindTurnId(property.Value))
                    .FirstOrDefault(static identifier => identifier is not null);
        }

        return value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
                .Select(FindTurnId)
                .FirstOrDefault(static identifier => identifier is not null)
            : null;
    }

    /// <summary>
    /// Maps each method to the version sent with it; an unlisted method throws, so a new method
    /// must be added here before it can be sent.
    /// </summary>
    private static int MethodVersion(string method) => method switch
    {
        "initialize" or "client-status-changed" => 0,
        "ipc-connection-reset" or
        "thread-follower-start-turn" or
        "thread-follower-steer-turn" or
        "thread-stream-following-changed" => 1,
        "thread-stream-following-status-requested" => 1,
        "thread-stream-state-changed" => 11,
        _ => throw new InvalidOperationException($"Unversioned Codex IPC method: {method}"),
    };

    /// <summary>
    /// Case-insensitive substring test on the peer's error message; a match sends ContinueTurnAsync
    /// down the fresh-turn path.
    /// </summary>
    private static bool IsInactiveTurnError(string message)
    {
        var lower = message.ToLowerInvariant();
        return lower.Contains("not being streamed", StringComparison.Ordinal) ||
               lower.Contains("without an active turn", StringComparison.Ordinal) ||
               lower.Contains("no active turn", StringComparison.Ordinal) ||
               lower.Contains("turn is not in progress", StringComparison.Ordinal) ||
               lower.Contains("cannot steer", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null instead of throwing when the value is not an object, the property is absent or
    /// it is not a JSON string.
    /// </summary>
    private static string? StringProperty(JsonElement value, string name) =>
        value.ValueKind != JsonValueKind.Object ||
        !value.TryGetProperty(name, out var property) ||
        property.ValueKind != JsonValueKind.String
            ? null
            : property.GetString();

    /// <summary>
    /// Rejects a null, empty or whitespace value in any of the five fields with an
    /// ArgumentException before any I/O.
    /// </summary>
    private static void Validate(VisibleTurnRequest input)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(input.ThreadId);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.WorkingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.Prompt);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.RoomId);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.DeliveryId);
    }

    /// <summary>
    /// Generation ties a pending reply to the connection it was sent on.
    /// </summary>
    private sealed record PendingRequest(
        long Generation,
        TaskCompletionSource<JsonElement> Completion);

    private sealed record OwnerLease(string ClientId, long Generation);

    /// <summary>
    /// Generation lets invalidation discard the cached state together with its connection.
    /// </summary>
    private sealed record SnapshotLease(
        JsonElement State,
        int Revision,
        long Generation);

    /// <summary>
    /// One pipe connection and all state scoped to it; ClientId and CleanupStarted are plain fields
    /// so they can be passed by ref to Volatile and Interlocked.
    /// </summary>
    private sealed class ConnectionGeneration
    {
        public ConnectionGeneration(
            long number,
            CodexNamedPipeTransport transport)
        {
            Number = number;
            Transport = transport;
            Cancellation = new();
            CleanupCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Starts as a completed task, so cleanup can await it even if invalidation runs before
            // the read loop's task is assigned.
            Reader = Task.CompletedTask;
        }

        public long Number { get; }
        public CodexNamedPipeTransport Transport { get; }
        public string? ClientId;
        public CancellationTokenSource Cancellation { get; }
        public TaskCompletionSource<bool> CleanupCompletion { get; }
        public int CleanupStarted;
        public Task Reader { get; set; }
    }
}
