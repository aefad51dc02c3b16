namespace Knock.Windows.Contracts;

/// <summary>Comparison result between the reference realtime contract and the live backend.</summary>
public sealed record RealtimeContractReport(RealtimeContractStatus Status, string FixtureContractVersion, string DeclaredTransport, string ActiveTransport, string ObsoleteTicketEndpoint, string ActiveTokenEndpoint, string Fallback, string Detail)
{
    /// <summary>The declared ticket WebSocket is retired; the active transport is Ably token-authenticated realtime.</summary>
    public static RealtimeContractReport KnownV1Mismatch { get; } = new(RealtimeContractStatus.KnownV1Mismatch, "1.0.0", "single-use ticket WebSocket", "Ably token-authenticated realtime", "/api/realtime/ticket", "/api/realtime/token", "http_polling", "desktop-boundaries.v1 still declares the retired ticket WebSocket. The backend now returns 410 for that transport; Windows must use Ably token auth and retain durable HTTP polling recovery until a new neutral realtime contract is published.");
    /// <summary>
    /// Only the Compatible status counts, so the KnownV1Mismatch report above always yields false
    /// here, even though that mismatch is expected and names a polling fallback.
    /// </summary>
    public bool IsCompatible => Status == RealtimeContractStatus.Compatible;
}
