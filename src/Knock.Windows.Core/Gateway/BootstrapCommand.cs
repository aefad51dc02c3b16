/*
 * Gateway command with no data; all instances are equal under record value equality.
 */
namespace Knock.Windows.Core;

public sealed record BootstrapCommand : IGatewayCommand;
