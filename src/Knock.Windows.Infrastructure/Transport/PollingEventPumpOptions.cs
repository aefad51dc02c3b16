/*
 * Holds settings for a polling event pump, substitutes defaults for unset delays, and rejects
 * out-of-range values in Validate.
 */
namespace Knock.Windows.Infrastructure.Transport;

public sealed record PollingEventPumpOptions(
    int PageSize = 100,
    TimeSpan? DefaultPollInterval = null,
    TimeSpan? MinimumErrorDelay = null,
    TimeSpan? MaximumErrorDelay = null,
    int MaximumSeenEventIds = 5000)
{
    public TimeSpan EffectiveDefaultPollInterval => DefaultPollInterval ?? TimeSpan.FromSeconds(30);
    public TimeSpan EffectiveMinimumErrorDelay => MinimumErrorDelay ?? TimeSpan.FromSeconds(1);
    public TimeSpan EffectiveMaximumErrorDelay => MaximumErrorDelay ?? TimeSpan.FromSeconds(30);

    internal void Validate()
    {
        // The accepted range is 1 to 1000 inclusive, so 0 and 1001 both throw.
        if (PageSize is < 1 or > 1_000) throw new ArgumentOutOfRangeException(nameof(PageSize));
        // Defaults are applied before these checks, so MinimumErrorDelay 45s with
        // MaximumErrorDelay unset is compared against 30s and throws, while equal values pass.
        if (EffectiveDefaultPollInterval <= TimeSpan.Zero ||
            EffectiveMinimumErrorDelay <= TimeSpan.Zero ||
            EffectiveMaximumErrorDelay < EffectiveMinimumErrorDelay)
            throw new ArgumentOutOfRangeException(nameof(DefaultPollInterval), "Polling delays must be positive and ordered.");
        // There is no upper limit here, but any value below 100 throws.
        if (MaximumSeenEventIds < 100) throw new ArgumentOutOfRangeException(nameof(MaximumSeenEventIds));
    }
}
