/*
 * Single-field immutable record holding a username, compared by value like the other records.
 */
namespace Knock.Windows.Contracts;

public sealed record UpdateCurrentUserRequest(
    string Username);
