/*
 * Response pairing a user record with a protocol version string.
 */
namespace Knock.Windows.Contracts;

public sealed record UpdateCurrentUserResponse(
    KnockUser User,
    string ProtocolVersion);
