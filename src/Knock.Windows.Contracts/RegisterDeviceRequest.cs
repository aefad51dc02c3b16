/*
 * Immutable record for registration input: user details, device details, a public key and an
 * invite code.
 */
namespace Knock.Windows.Contracts;

public sealed record RegisterDeviceRequest(
    string DisplayName,
    string Identifier,
    string DeviceName,
    DevicePlatform Platform,
    string Version,
    string PublicKey,
    string InviteCode);
