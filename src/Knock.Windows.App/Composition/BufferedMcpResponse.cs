/*
 * Holds a response whole in memory: status code, two header maps and the raw body bytes.
 */
namespace Knock.Windows.App.Composition;

internal sealed record BufferedMcpResponse(
    int StatusCode,
    IReadOnlyDictionary<string, string[]> Headers,
    IReadOnlyDictionary<string, string[]> ContentHeaders,
    byte[] Body);
