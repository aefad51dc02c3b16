// Stand-in for Codex Desktop. "serve" runs the codex-ipc pipe server until stopped; "open <codex://threads/id>" hands
// a link to the running server, as the desktop shell does when it opens a codex:// link.
using Knock.Stubs.CodexDesktop;

switch (args)
{
    case ["serve"]:
        await using (var server = CodexDesktopServer.Start(Environment.GetEnvironmentVariable("CODEX_DESKTOP_STATE")))
        {
            Console.WriteLine("Codex Desktop stand-in is serving the codex-ipc pipe. Press Ctrl+C to stop.");
            var stopped = new TaskCompletionSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
            await stopped.Task;
        }

        return 0;
    case ["open", var link]:
        await CodexDesktopServer.OpenAsync(new Uri(link));
        return 0;
    default:
        Console.Error.WriteLine("usage: codex-desktop serve | codex-desktop open codex://threads/<id>");
        return 2;
}
