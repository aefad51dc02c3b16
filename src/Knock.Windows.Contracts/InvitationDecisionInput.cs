/*
 * Pairs a chosen invitation decision with an optional note string.
 */
namespace Knock.Windows.Contracts;

public sealed record InvitationDecisionInput(
    InvitationDecision Decision,
    string? Note = null);
