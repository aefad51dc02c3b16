/*
 * Describes bridge availability and connection; the account, detail and authentication flag are
 * optional and may be null.
 */
namespace Knock.Windows.Contracts;

public sealed record BridgeAccount(string? Type = null, string? Email = null);

public sealed record BridgeStatus(
    bool Available,
    bool Connected,
    bool? RequiresAuthentication = null,
    BridgeAccount? Account = null,
    string? Detail = null);
