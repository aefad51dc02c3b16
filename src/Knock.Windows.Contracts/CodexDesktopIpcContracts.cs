/*
 * Immutable records that map a JSON IPC contract through System.Text.Json: the root holds
 * transport framing, per-method version numbers, owner-discovery names, thread-follower settings
 * and frame vectors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

/// <summary>
/// The JSON key "$schema" is mapped explicitly because it cannot be a C# property name.
/// </summary>
public sealed record CodexDesktopIpcContract(
    [property: JsonPropertyName("$schema")]
    string Schema,
    string ContractVersion,
    CodexIpcTransportContract Transport,
    IReadOnlyDictionary<string, int> MethodVersions,
    CodexOwnerDiscoveryContract OwnerDiscovery,
    CodexThreadFollowerContract ThreadFollower,
    IReadOnlyList<CodexIpcFrameVector> Vectors);

/// <summary>
/// Framing is a length prefix whose size, byte order and whether it counts itself are configurable;
/// timeouts are milliseconds.
/// </summary>
public sealed record CodexIpcTransportContract(
    string WindowsEndpoint,
    string WindowsServer,
    string WindowsPipeName,
    string WindowsDirection,
    string WindowsTransmissionMode,
    int LengthPrefixBytes,
    string LengthByteOrder,
    bool LengthIncludesPrefix,
    string PayloadEncoding,
    int MaximumPayloadBytes,
    int ConnectTimeoutMs,
    int RequestTimeoutMs,
    int OwnerTimeoutMs,
    int OwnerProbeIntervalMs);

/// <summary>
/// Method and field names used to find and follow the owner and to handle disconnects.
/// </summary>
public sealed record CodexOwnerDiscoveryContract(
    string InitializeClientType,
    string FollowMethod,
    string OwnerSnapshotMethod,
    string OwnerIdentityField,
    string ConversationIdentityField,
    string DisconnectMethod,
    string DisconnectStatus);
