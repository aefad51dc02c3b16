/*
 * Declares the enums for app phase, the operation under way, connection mode, realtime contract
 * compatibility and device platform.
 */
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public enum AppPhase
{
    Loading,
    SignInRequired,
    FinishingSetup,
    Ready,
    NeedsAttention,
    Failed,
}

public enum AppOperation
{
    Bootstrap,
    SignIn,
    Username,
    Avatar,
    LaunchAtLogin,
    Disconnect,
    Reset,
    Invitation,
}

public enum ConnectionMode
{
    Offline,
    Polling,
    Realtime,
}

public enum RealtimeContractStatus
{
    Compatible,
    KnownV1Mismatch,
}

public enum DevicePlatform
{
    /// <summary>
    /// Each attribute sets the lowercase name written to and read from JSON when this enum is
    /// serialized as strings.
    /// </summary>
    [JsonStringEnumMemberName("macos")]
    MacOS,
    [JsonStringEnumMemberName("windows")]
    Windows,
    [JsonStringEnumMemberName("linux")]
    Linux,
    [JsonStringEnumMemberName("web")]
    Web,
}
