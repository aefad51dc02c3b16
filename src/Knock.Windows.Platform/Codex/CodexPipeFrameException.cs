namespace Knock.Windows.Platform.Codex;

/// <summary>
/// Signals malformed Codex IPC framing separately from ordinary host-process failures.
/// </summary>
public sealed class CodexPipeFrameException : IOException
{
    /// <summary>
    /// Deriving from IOException means any existing IOException handler still catches framing
    /// errors.
    /// </summary>
    public CodexPipeFrameException()
    {
    }

    public CodexPipeFrameException(string message)
        : base(message)
    {
    }

    public CodexPipeFrameException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
