/*
 * Gateway command whose only data is the requested launch-at-login flag.
 */
namespace Knock.Windows.Core;

public sealed record SetLaunchAtLoginCommand(bool Enabled) : IGatewayCommand;
