/*
 * Builds an API client from a base address, an access token and an optional device id.
 */
namespace Knock.Windows.Infrastructure.Api;

public interface IKnockApiClientFactory
{
    IKnockApiClient Create(Uri baseUri, string accessToken, string? deviceId = null);
}
