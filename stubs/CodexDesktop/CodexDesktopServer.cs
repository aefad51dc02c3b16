// Stand-in for Codex Desktop's codex-ipc named pipe (4-byte little-endian length prefix, UTF-8 JSON). It gives each
// client an id, owns every thread that was opened through a codex://threads/<id> link and that a client follows
// (broadcasting its snapshot), starts and steers turns, takes snapshot updates, and keeps the turns and prompts it
// received, written to the state file when one is named.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Knock.Windows.Contracts;

namespace Knock.Stubs.CodexDesktop;

public sealed class CodexDesktopServer : IAsyncDisposable
{
    public const string PipeName = "codex-ipc";
    private readonly string _ownerId = "codex-desktop-" + Guid.NewGuid().ToString("N")[..8];
    private readonly object _gate = new();
    private readonly Dictionary<string, Client> _clients = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ThreadState> _threads = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private readonly string? _statePath;
    private Task _accepting = Task.CompletedTask;

    private CodexDesktopServer(string? statePath) => _statePath = statePath;

    public static CodexDesktopServer Start(string? statePath = null)
    {
        var server = new CodexDesktopServer(statePath);
        server._accepting = Task.Run(server.AcceptAsync);
        return server;
    }

    /// <summary>Hands a codex://threads/&lt;id&gt; link to the running stand-in.</summary>
    public static async Task OpenAsync(Uri link)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        await pipe.WriteAsync(CodexIpcFrameCodec.EncodeJson(new JsonObject { ["type"] = "open-link", ["link"] = link.AbsoluteUri }.ToJsonString()));
        await pipe.FlushAsync();
        var buffer = new byte[4];
        await pipe.ReadAtLeastAsync(buffer, 4, throwOnEndOfStream: false);
    }

    /// <summary>The threads with their turns and the prompts each turn received, as the state file holds them.</summary>
    public JsonObject Snapshot()
    {
        lock (_gate)
        {
            return new JsonObject
            {
                ["ownerClientId"] = _ownerId,
                ["threads"] = new JsonObject(_threads.Select(entry => KeyValuePair.Create<string, JsonNode?>(entry.Key, entry.Value.ToJson()))),
            };
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        Client[] clients;
        lock (_gate)
        {
            clients = [.. _clients.Values];
        }

        foreach (var client in clients)
        {
            await client.Pipe.DisposeAsync();
        }

        try
        {
            await _accepting;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
            }
            catch
            {
                await pipe.DisposeAsync();
                throw;
            }

            _ = Task.Run(() => ServeAsync(new Client(pipe)));
        }
    }

    private async Task ServeAsync(Client client)
    {
        var buffer = new List<byte>();
        var chunk = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var read = await client.Pipe.ReadAsync(chunk, _stop.Token);
                if (read == 0)
                {
                    break;
                }

                buffer.AddRange(chunk.AsSpan(0, read));
                while (CodexIpcFrameCodec.TryDecode(buffer.ToArray(), out var payload, out var consumed))
                {
                    buffer.RemoveRange(0, consumed);
                    await HandleAsync(client, (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(payload))!);
                }
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            await DisconnectAsync(client);
            await client.Pipe.DisposeAsync();
        }
    }

    private async Task HandleAsync(Client client, JsonObject message)
    {
        var type = message["type"]?.GetValue<string>();
        var method = message["method"]?.GetValue<string>();
        var parameters = message["params"] as JsonObject ?? [];
        if (type == "open-link")
        {
            var link = new Uri(message["link"]!.GetValue<string>());
            var threadId = link.Scheme == "codex" && link.Host == "threads" ? link.AbsolutePath.Trim('/') : null;
            await SendAsync(client, new JsonObject { ["type"] = "opened", ["threadId"] = threadId });
            if (threadId is not null)
            {
                await ChangeThreadAsync(threadId, thread => thread.Opened = true);
            }
        }
        else if (type == "request")
        {
            await SendAsync(client, Respond(client, method, parameters, message));
        }
        else if (type == "broadcast" && method == "thread-stream-following-changed")
        {
            var following = parameters["following"]?.GetValue<bool>() == true;
            await ChangeThreadAsync(parameters["conversationId"]!.GetValue<string>(), thread =>
            {
                if (following) thread.Followers.Add(client.Id!);
                else thread.Followers.Remove(client.Id!);
            });
        }
        else if (type == "broadcast" && method == "thread-stream-state-changed"
            && parameters["change"]?["conversationState"] is JsonObject conversationState)
        {
            await ChangeThreadAsync(parameters["conversationId"]!.GetValue<string>(), thread =>
            {
                thread.State = (JsonObject)conversationState.DeepClone();
                thread.Revision = Math.Max(thread.Revision, parameters["change"]!["revision"]!.GetValue<int>());
            }, broadcast: false);
        }
    }

    private JsonObject Respond(Client client, string? method, JsonObject parameters, JsonObject request)
    {
        var response = new JsonObject { ["type"] = "response", ["requestId"] = request["requestId"]?.DeepClone() };
        string? error = null;
        JsonNode? result = null;
        lock (_gate)
        {
            var threadId = parameters["conversationId"]?.GetValue<string>();
            var thread = threadId is null ? null : _threads.GetValueOrDefault(threadId);
            var ownsTarget = request["targetClientId"]?.GetValue<string>() == _ownerId && thread?.Owned == true;
            switch (method)
            {
                case "initialize":
                    client.Id = "client-" + Guid.NewGuid().ToString("N")[..12];
                    _clients[client.Id] = client;
                    result = new JsonObject { ["clientId"] = client.Id };
                    break;
                case "thread-follower-start-turn" when ownsTarget:
                    var start = parameters["turnStartParams"] as JsonObject ?? [];
                    var turn = new Turn(Guid.NewGuid().ToString(), start["clientTurnId"]?.GetValue<string>(), start["cwd"]?.GetValue<string>());
                    turn.Prompts.Add(TextOf(start["input"]));
                    thread!.Turns.Add(turn);
                    thread.ActiveTurnId = turn.Id;
                    result = new JsonObject { ["turn"] = new JsonObject { ["id"] = turn.Id, ["status"] = "inProgress" } };
                    break;
                case "thread-follower-steer-turn" when ownsTarget:
                    if (thread!.Turns.FirstOrDefault(candidate => candidate.Id == thread.ActiveTurnId) is not { } active)
                    {
                        error = "Cannot steer: no active turn.";
                        break;
                    }

                    active.Prompts.Add(TextOf(parameters["input"]));
                    result = new JsonObject { ["turnId"] = active.Id };
                    break;
                case "thread-follower-start-turn" or "thread-follower-steer-turn":
                    error = "no-client-found";
                    break;
                default:
                    error = "no-handler-for-request";
                    break;
            }
        }

        response["resultType"] = error is null ? "success" : "error";
        if (error is null) response["result"] = result; else response["error"] = error;
        WriteState();
        return response;
    }

    private async Task ChangeThreadAsync(string threadId, Action<ThreadState> change, bool broadcast = true)
    {
        List<(Client Client, JsonObject Message)> sends = [];
        lock (_gate)
        {
            if (!_threads.TryGetValue(threadId, out var thread))
            {
                _threads[threadId] = thread = new ThreadState(threadId);
            }

            change(thread);
            if (broadcast && thread.Owned)
            {
                thread.Revision++;
                foreach (var follower in thread.Followers.Where(_clients.ContainsKey))
                {
                    sends.Add((_clients[follower], new JsonObject
                    {
                        ["type"] = "broadcast",
                        ["method"] = "thread-stream-state-changed",
                        ["version"] = 11,
                        ["sourceClientId"] = _ownerId,
                        ["params"] = new JsonObject
                        {
                            ["hostId"] = "local",
                            ["conversationId"] = threadId,
                            ["change"] = new JsonObject { ["type"] = "snapshot", ["revision"] = thread.Revision, ["conversationState"] = thread.State.DeepClone() },
                        },
                    }));
                }
            }
        }

        WriteState();
        foreach (var (client, message) in sends)
        {
            await SendAsync(client, message);
        }
    }

    private async Task DisconnectAsync(Client client)
    {
        List<Client> others;
        lock (_gate)
        {
            if (client.Id is null || !_clients.Remove(client.Id))
            {
                return;
            }

            foreach (var thread in _threads.Values) thread.Followers.Remove(client.Id);
            others = [.. _clients.Values];
        }

        foreach (var other in others)
        {
            await SendAsync(other, new JsonObject
            {
                ["type"] = "broadcast",
                ["method"] = "client-status-changed",
                ["version"] = 0,
                ["params"] = new JsonObject { ["clientId"] = client.Id, ["status"] = "disconnected" },
            });
        }

        await client.Pipe.DisposeAsync();
    }

    private static async Task SendAsync(Client client, JsonObject message)
    {
        await client.WriteGate.WaitAsync();
        try
        {
            await client.Pipe.WriteAsync(CodexIpcFrameCodec.EncodeJson(message.ToJsonString()));
            await client.Pipe.FlushAsync();
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            client.WriteGate.Release();
        }
    }

    private void WriteState()
    {
        if (_statePath is null)
        {
            return;
        }

        lock (_gate)
        {
            File.WriteAllText(_statePath + ".tmp", Snapshot().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(_statePath + ".tmp", _statePath, overwrite: true);
        }
    }

    private static string TextOf(JsonNode? input) =>
        string.Join("\n", (input as JsonArray ?? []).Select(item => item?["text"]?.GetValue<string>()).Where(text => text is not null));

    private sealed class Client(NamedPipeServerStream pipe)
    {
        public NamedPipeServerStream Pipe { get; } = pipe;
        public SemaphoreSlim WriteGate { get; } = new(1, 1);
        public string? Id { get; set; }
    }

    private sealed record Turn(string Id, string? ClientTurnId, string? Cwd)
    {
        public List<string> Prompts { get; } = [];
    }

    private sealed class ThreadState(string id)
    {
        public bool Opened { get; set; }
        public HashSet<string> Followers { get; } = new(StringComparer.Ordinal);
        public bool Owned => Opened && Followers.Count > 0;
        public int Revision { get; set; }
        public JsonObject State { get; set; } = new() { ["id"] = id };
        public List<Turn> Turns { get; } = [];
        public string? ActiveTurnId { get; set; }

        public JsonObject ToJson() => new()
        {
            ["opened"] = Opened,
            ["revision"] = Revision,
            ["state"] = State.DeepClone(),
            ["activeTurnId"] = ActiveTurnId,
            ["turns"] = new JsonArray([.. Turns.Select(turn => (JsonNode)new JsonObject
            {
                ["id"] = turn.Id,
                ["clientTurnId"] = turn.ClientTurnId,
                ["cwd"] = turn.Cwd,
                ["prompts"] = new JsonArray([.. turn.Prompts.Select(prompt => (JsonNode)JsonValue.Create(prompt)!)]),
            })]),
        };
    }
}
