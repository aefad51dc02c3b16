using Knock.Windows.Contracts;
using Knock.Windows.Core;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Knock.Windows.Infrastructure.Runtime;

public sealed record PersistedGatewayState(
    PublicSettings Settings,
    JoinPrefill? JoinPrefill = null);

public sealed record NativeGatewayRuntimeOptions(
    Uri DefaultApiUrl,
    string DeviceName,
    string AppVersion,
    string? PublicKey = null,
    bool NotificationsEnabledByDefault = true,
    bool InsecureStorage = false,
    TimeSpan? AcceptedTaskRetryInterval = null)
{
    public TimeSpan EffectiveAcceptedTaskRetryInterval =>
        AcceptedTaskRetryInterval ?? TimeSpan.FromSeconds(30);

    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(DefaultApiUrl);
        if (!DefaultApiUrl.IsAbsoluteUri || DefaultApiUrl.Scheme is not ("https" or "http"))
            throw new ArgumentException("DefaultApiUrl must be an absolute HTTP(S) URL.", nameof(DefaultApiUrl));
        ArgumentException.ThrowIfNullOrWhiteSpace(DeviceName);
        ArgumentException.ThrowIfNullOrWhiteSpace(AppVersion);
        if (EffectiveAcceptedTaskRetryInterval <= TimeSpan.Zero ||
            EffectiveAcceptedTaskRetryInterval > TimeSpan.FromMinutes(30))
            throw new ArgumentOutOfRangeException(
                nameof(AcceptedTaskRetryInterval),
                "Accepted task retries must be greater than zero and no more than 30 minutes.");
    }
}

public sealed record McpRuntimeConnection(
    Uri ApiUrl,
    string AccessToken,
    string DeviceId);

public sealed record McpRuntimeState(
    bool McpReady,
    bool PluginReady,
    string? McpError = null,
    string? PluginError = null);
