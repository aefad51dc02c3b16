/*
 * Outcome of an invitation decision, optionally carrying the resulting event, created task, launch
 * error and flags.
 */
namespace Knock.Windows.Contracts;

public sealed record InvitationTask(
    string ThreadId,
    string Name);

/// <summary>
/// The nullable bools separate "not reported" (null) from an explicit false.
/// </summary>
public sealed record InvitationDecisionResult(
    InvitationDecision Decision,
    RoomEvent? Event = null,
    InvitationTask? Task = null,
    string? LaunchError = null,
    bool? LaunchReplayable = null,
    bool? InvitationClosed = null);
