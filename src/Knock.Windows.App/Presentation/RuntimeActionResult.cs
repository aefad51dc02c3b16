/*
 * Outcome of a runtime action; Success and Failure build results with IsStale and
 * AcceptedTaskNeedsRetry left false.
 */
namespace Knock.Windows.App.Presentation;

public sealed record RuntimeActionResult(
    bool Succeeded,
    string? ErrorMessage = null,
    bool IsStale = false,
    bool AcceptedTaskNeedsRetry = false)
{
    public static RuntimeActionResult Success() => new(true);

    public static RuntimeActionResult Failure(string message) => new(false, message);
}
