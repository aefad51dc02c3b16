/*
 * Same shape as the current-device response, plus an access token string.
 */
namespace Knock.Windows.Contracts;

public sealed record RegisterDeviceResponse(
    KnockUser User,
    KnockDevice Device,
    string AccessToken,
    string ProtocolVersion);
