// Stand-in for the Codex command line, keeping its state under CODEX_HOME:
//   codex app-server                          JSON-RPC over stdin/stdout lines (initialize, account/read,
//                                             account/login/start, thread/start, thread/name/set, thread/unsubscribe)
//   codex plugin marketplace add <path>       records a plugin marketplace in config.toml
//   codex plugin add <plugin>@<marketplace>   enables a plugin of a recorded marketplace in config.toml
//   codex login-callback <url>                completes a pending ChatGPT login (called by the xdg-open stand-in)
using System.Text.Json;
using System.Text.Json.Nodes;

var home = Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } configured
    ? configured
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
Directory.CreateDirectory(home);
var state = new CodexState(home);

switch (args)
{
    case ["app-server"]:
        await AppServer.RunAsync(state, Console.In, Console.Out);
        return 0;
    case ["plugin", "marketplace", "add", var path]:
        return Report(state.AddMarketplace(path));
    case ["plugin", "add", var plugin]:
        return Report(state.AddPlugin(plugin));
    case ["login-callback", var url]:
        return Report(state.CompleteLogin(url));
    default:
        Console.Error.WriteLine("codex stand-in: unsupported command: " + string.Join(' ', args));
        return 2;
}

static int Report(string? error)
{
    if (error is null)
    {
        return 0;
    }

    Console.Error.WriteLine(error);
    return 1;
}

internal static class AppServer
{
    public static async Task RunAsync(CodexState state, TextReader input, TextWriter output)
    {
        while (await input.ReadLineAsync() is { } line)
        {
            if (line.Trim().Length == 0 || JsonNode.Parse(line) is not JsonObject message || message["id"] is not { } id)
            {
                continue;
            }

            JsonObject response;
            try
            {
                response = new JsonObject { ["id"] = id.DeepClone(), ["result"] = Handle(state, message["method"]?.GetValue<string>(), message["params"] as JsonObject ?? []) };
            }
            catch (InvalidOperationException error)
            {
                response = new JsonObject { ["id"] = id.DeepClone(), ["error"] = new JsonObject { ["code"] = -32600, ["message"] = error.Message } };
            }

            await output.WriteLineAsync(response.ToJsonString());
            await output.FlushAsync();
        }
    }

    private static JsonNode Handle(CodexState state, string? method, JsonObject parameters) => method switch
    {
        "initialize" => new JsonObject { ["userAgent"] = "codex-stand-in/1.0" },
        "account/read" => state.Account() is { } email
            ? new JsonObject { ["requiresOpenaiAuth"] = false, ["account"] = new JsonObject { ["type"] = "chatgpt", ["email"] = email } }
            : new JsonObject { ["requiresOpenaiAuth"] = true, ["account"] = null },
        "account/login/start" when parameters["type"]?.GetValue<string>() == "chatgpt" => state.StartLogin(),
        "thread/start" => new JsonObject { ["thread"] = state.StartThread(parameters["cwd"]?.GetValue<string>() ?? throw new InvalidOperationException("cwd is required")) },
        "thread/name/set" => state.UpdateThread(parameters["threadId"]?.GetValue<string>(), "name", parameters["name"]?.DeepClone()),
        "thread/unsubscribe" => state.UpdateThread(parameters["threadId"]?.GetValue<string>(), "subscribed", false),
        _ => throw new InvalidOperationException($"Unsupported app-server method: {method}"),
    };
}

internal sealed class CodexState(string home)
{
    private const string LoginAddress = "https://auth.openai.com/oauth/authorize";
    private string ConfigPath => Path.Combine(home, "config.toml");
    private string AuthPath => Path.Combine(home, "auth.json");
    private string PendingPath => Path.Combine(home, "pending-logins.json");
    private string ThreadsPath => Path.Combine(home, "threads.json");

    public string? Account() => File.Exists(AuthPath) ? JsonNode.Parse(File.ReadAllText(AuthPath))?["email"]?.GetValue<string>() : null;

    public JsonObject StartLogin()
    {
        var loginId = Guid.NewGuid().ToString();
        var pending = Load(PendingPath);
        pending[loginId] = DateTimeOffset.UtcNow.ToString("O");
        Save(PendingPath, pending);
        // The URL carries only client_id and state. The real Codex CLI sign-in also sends a PKCE
        // challenge and a localhost redirect, and finishes through its own callback listener
        // rather than a login-callback command.
        return new JsonObject { ["type"] = "chatgpt", ["loginId"] = loginId, ["authUrl"] = $"{LoginAddress}?client_id=codex-cli&state={loginId}" };
    }

    public string? CompleteLogin(string url)
    {
        var state = url.StartsWith(LoginAddress + "?", StringComparison.Ordinal)
            ? url[(LoginAddress.Length + 1)..].Split('&').Select(pair => pair.Split('=', 2)).FirstOrDefault(pair => pair[0] == "state")?.ElementAtOrDefault(1)
            : null;
        var pending = Load(PendingPath);
        if (state is null || !pending.Remove(state))
        {
            return "No ChatGPT sign-in is waiting for " + url;
        }

        Save(PendingPath, pending);
        var email = Environment.GetEnvironmentVariable("CODEX_ACCOUNT_EMAIL") is { Length: > 0 } configured ? configured : Environment.UserName + "@localhost";
        // Here auth.json holds only the type, email and login id, and Account reads the email
        // straight from it. The real Codex CLI keeps OAuth tokens in this file.
        Save(AuthPath, new JsonObject { ["type"] = "chatgpt", ["email"] = email, ["loginId"] = state });
        return null;
    }

    public JsonObject StartThread(string cwd)
    {
        var threads = Load(ThreadsPath);
        var id = Guid.NewGuid().ToString();
        threads[id] = new JsonObject { ["id"] = id, ["cwd"] = cwd, ["subscribed"] = true, ["createdAt"] = DateTimeOffset.UtcNow.ToString("O") };
        Save(ThreadsPath, threads);
        return (JsonObject)threads[id]!.DeepClone();
    }

    public JsonObject UpdateThread(string? threadId, string field, JsonNode? value)
    {
        var threads = Load(ThreadsPath);
        if (threadId is null || threads[threadId] is not JsonObject thread)
        {
            throw new InvalidOperationException($"Unknown thread: {threadId}");
        }

        thread[field] = value;
        Save(ThreadsPath, threads);
        return [];
    }

    public string? AddMarketplace(string path)
    {
        var manifest = Path.Combine(path, ".agents", "plugins", "marketplace.json");
        if (!File.Exists(manifest) || JsonNode.Parse(File.ReadAllText(manifest))?["name"]?.GetValue<string>() is not { Length: > 0 } name)
        {
            return $"Not a plugin marketplace: {path}";
        }

        AppendSection($"[marketplaces.{name}]", $"source = {JsonSerializer.Serialize(Path.GetFullPath(path))}");
        return null;
    }

    public string? AddPlugin(string plugin)
    {
        var parts = plugin.Split('@', 2);
        var config = File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath) : [];
        var section = Array.IndexOf(config, $"[marketplaces.{parts.ElementAtOrDefault(1)}]");
        if (parts.Length != 2 || section < 0 || section + 1 >= config.Length)
        {
            return $"Unknown marketplace for {plugin}";
        }

        var root = JsonSerializer.Deserialize<string>(config[section + 1]["source = ".Length..])!;
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(root, ".agents", "plugins", "marketplace.json")));
        var entry = manifest?["plugins"]?.AsArray().FirstOrDefault(item => item?["name"]?.GetValue<string>() == parts[0]);
        if (entry?["source"]?.GetValue<string>() is not { } source || !File.Exists(Path.Combine(root, source, ".codex-plugin", "plugin.json")))
        {
            return $"Marketplace {parts[1]} has no plugin {parts[0]}";
        }

        AppendSection($"[plugins.\"{plugin}\"]", "enabled = true");
        return null;
    }

    private void AppendSection(string header, string body)
    {
        var config = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : string.Empty;
        if (!config.Contains(header, StringComparison.Ordinal))
        {
            File.AppendAllText(ConfigPath, $"{header}\n{body}\n\n");
        }
    }

    private static JsonObject Load(string path) => File.Exists(path) ? (JsonObject)JsonNode.Parse(File.ReadAllText(path))! : [];

    private static void Save(string path, JsonNode value)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, value.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, overwrite: true);
    }
}
