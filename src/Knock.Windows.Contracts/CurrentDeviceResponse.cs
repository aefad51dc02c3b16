/*
 * Immutable record pairing a user and device with a protocol version string.
 */
namespace Knock.Windows.Contracts;

public sealed record CurrentDeviceResponse(
    KnockUser User,
    KnockDevice Device,
    string ProtocolVersion);
