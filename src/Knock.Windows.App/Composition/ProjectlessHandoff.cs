/*
 * Holds a thread id with three directory paths, and an IOException that also carries a string code
 * beside its message.
 */
using System.IO;

namespace Knock.Windows.App.Composition;

internal sealed record ProjectlessHandoff(
    string ThreadId,
    string WorkingDirectory,
    string WorkspaceRoot,
    string OutputDirectory);

internal sealed class CodexDesktopIpcException : IOException
{
    public CodexDesktopIpcException(string message, string code)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
