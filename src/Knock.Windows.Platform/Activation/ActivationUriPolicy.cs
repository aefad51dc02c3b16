/*
 * Holds the parser's acceptance rules: whether knock-scheme links are allowed, the exact HTTPS
 * join path and the set of verified hosts. The constructor checks the path and normalizes each
 * host by trimming, removing a trailing dot and converting to ASCII with IdnMapping. The parser
 * normalizes link hosts the same way and matches them by case-insensitive lookup.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace Knock.Windows.Platform.Activation;

public sealed class ActivationUriPolicy
{
    private readonly HashSet<string> _verifiedHttpsHosts;

    public ActivationUriPolicy(
        IEnumerable<string>? verifiedHttpsHosts = null,
        bool allowDevelopmentCustomScheme = false,
        string httpsJoinPath = "/join")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(httpsJoinPath);
        // The path must start with "/" and contain no '?', '#' or '\'; "join" and "/join?x" both
        // throw.
        if (!httpsJoinPath.StartsWith("/", StringComparison.Ordinal) ||
            httpsJoinPath.Contains('?', StringComparison.Ordinal) ||
            httpsJoinPath.Contains('#', StringComparison.Ordinal) ||
            httpsJoinPath.Contains('\\', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The HTTPS join path must be an absolute path without a query.",
                nameof(httpsJoinPath));
        }

        _verifiedHttpsHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var host in verifiedHttpsHosts ?? Array.Empty<string>())
        {
            var normalized = host.Trim().TrimEnd('.');
            // An empty host, one over 253 characters, or one Uri.CheckHostName doesn't recognize
            // throws, and the message names the raw input.
            if (normalized.Length is > 253 or 0 || Uri.CheckHostName(normalized) == UriHostNameType.Unknown)
            {
                throw new ArgumentException("Invalid verified HTTPS host: " + host, nameof(verifiedHttpsHosts));
            }

            _verifiedHttpsHosts.Add(new IdnMapping().GetAscii(normalized));
        }

        AllowDevelopmentCustomScheme = allowDevelopmentCustomScheme;
        HttpsJoinPath = httpsJoinPath;
        // Exposed as a frozen, case-insensitive copy, so callers cannot change the set after
        // construction.
        VerifiedHttpsHosts = _verifiedHttpsHosts.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    public bool AllowDevelopmentCustomScheme { get; }

    public string HttpsJoinPath { get; }

    public IReadOnlySet<string> VerifiedHttpsHosts { get; }
}
