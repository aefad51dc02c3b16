/*
 * Immutable records that carry gateway state: settings, runtime readiness, join prefill and
 * inviter details. GatewaySnapshot bundles them, and its derived IsRunning flag is kept out of
 * JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record GatewayRuntimeStatus(
    bool McpReady,
    bool PluginReady,
    RealtimeContractReport RealtimeContract,
    string? McpError = null,
    string? PluginError = null)
{
    /// <summary>
    /// Both readiness flags are false with no error text, and the realtime report is
    /// KnownV1Mismatch.
    /// </summary>
    public static GatewayRuntimeStatus Starting { get; } = new(false, false, RealtimeContractReport.KnownV1Mismatch);
}

public sealed record PublicSettings(
    string ApiUrl,
    bool LaunchAtLogin,
    bool NotificationsEnabled,
    long LastCursor,
    bool InsecureStorage,
    string? DeviceId = null,
    KnockUser? User = null,
    KnockDevice? Device = null);

public sealed record JoinPrefill(
    string? Identifier,
    string? InviteCode);

public sealed record GatewaySnapshot(
    bool Configured,
    PublicSettings Settings,
    ConnectionState Connection,
    BridgeStatus Bridge,
    GatewayRuntimeStatus Runtime,
    JoinPrefill? JoinPrefill = null)
{
    /// <summary>
    /// All six conditions must hold. For example, a configured, signed-in user with bridge and
    /// connection up but PluginReady false gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsRunning => Configured && Settings.User is not null && Bridge.Connected && Connection.Connected && Runtime.McpReady && Runtime.PluginReady;
}

public sealed record InvitationInviter(
    string DisplayName,
    string? Identifier = null,
    Uri? AvatarUrl = null);
