/*
 * Event payload carrying the GatewayPresentation snapshot for a gateway state change.
 */
namespace Knock.Windows.App.Presentation;

public sealed class GatewayStateChangedEventArgs(GatewayPresentation gateway) : EventArgs
{
    public GatewayPresentation Gateway { get; } = gateway;
}
