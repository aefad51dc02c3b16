/*
 * Gateway command with no data; all instances compare equal as record values.
 */
namespace Knock.Windows.Core;

public sealed record RefreshCommand : IGatewayCommand;
