/*
 * Carries the checked fields of a join link with its trust level and source Uri.
 */
namespace Knock.Windows.Platform.Activation;

public sealed record JoinActivation(
    string Identifier,
    string InviteCode,
    string? State,
    string? DeviceChallenge,
    ActivationTrust Trust,
    Uri Source);
