/*
 * Gateway command carrying a username string as given, with no checks.
 */
namespace Knock.Windows.Core;

public sealed record UpdateUsernameCommand(string Username) : IGatewayCommand;
