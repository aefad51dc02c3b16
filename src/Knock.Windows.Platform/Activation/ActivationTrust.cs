/*
 * Names how a join link was accepted: through the development custom scheme or a verified HTTPS
 * host.
 */
namespace Knock.Windows.Platform.Activation;

public enum ActivationTrust
{
    DevelopmentCustomScheme,
    VerifiedHttpsHost
}
