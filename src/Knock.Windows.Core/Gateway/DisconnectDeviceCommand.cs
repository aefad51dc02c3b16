/*
 * Gateway command with no data; records give equal instances, so any two compare equal.
 */
namespace Knock.Windows.Core;

public sealed record DisconnectDeviceCommand : IGatewayCommand;
