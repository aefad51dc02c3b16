using System.Globalization;
using System.Net;

namespace Knock.Windows.Platform.Activation;

public static class ActivationUriParser
{
    /// <summary>
    /// Both entry points share this limit: the string overload checks the raw string and the Uri
    /// overload checks OriginalString.
    /// </summary>
    private const int MaximumActivationUriLength = 4096;
    /// <summary>
    /// Any query name outside this set makes TryParseQuery fail rather than being ignored; the
    /// comparison is ordinal, so "Identifier" is rejected.
    /// </summary>
    private static readonly HashSet<string> KnownQueryFields = new(StringComparer.Ordinal)
    {
        "identifier",
        "invite",
        "state",
        "device_challenge"
    };

    public static bool TryParseJoin(
        string? value,
        ActivationUriPolicy policy,
        out JoinActivation? activation)
    {
        // Set before any check so that every false return leaves activation null.
        activation = null;
        ArgumentNullException.ThrowIfNull(policy);
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > MaximumActivationUriLength ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return TryParseJoin(uri, policy, out activation);
    }

    public static bool TryParseJoin(
        Uri? uri,
        ActivationUriPolicy policy,
        out JoinActivation? activation)
    {
        activation = null;
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentNullException.ThrowIfNull(policy);
        if (!uri.IsAbsoluteUri ||
            uri.OriginalString.Length > MaximumActivationUriLength ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        ActivationTrust trust;
        // The custom scheme needs the policy opt-in, host "join", an empty or "/" path and the
        // scheme's default port.
        if (uri.Scheme.Equals("knock", StringComparison.OrdinalIgnoreCase))
        {
            if (!policy.AllowDevelopmentCustomScheme ||
                !uri.Host.Equals("join", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/") ||
                !uri.IsDefaultPort)
            {
                return false;
            }

            trust = ActivationTrust.DevelopmentCustomScheme;
        }
        else if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            string normalizedHost;
            try
            {
                // Removes a trailing dot and converts the host to ASCII, matching how the policy
                // stores hosts, so "Example.com." finds "example.com" in the case-insensitive set.
                // IdnMapping throws ArgumentException on invalid labels, which becomes a
                // rejection.
                normalizedHost = new IdnMapping().GetAscii(uri.IdnHost.TrimEnd('.'));
            }
            catch (ArgumentException)
            {
                return false;
            }

            // The port must be the HTTPS default, and the path must equal the policy path exactly,
            // so "/Join" and "/join/" both fail.
            if (!uri.IsDefaultPort ||
                !policy.VerifiedHttpsHosts.Contains(normalizedHost) ||
                !uri.AbsolutePath.Equals(policy.HttpsJoinPath, StringComparison.Ordinal))
            {
                return false;
            }

            trust = ActivationTrust.VerifiedHttpsHost;
        }
        else
        {
            return false;
        }

        // A query that fails to parse, or lacks identifier or invite, rejects the link.
        if (!TryParseQuery(uri.Query, out var fields) ||
            !fields.TryGetValue("identifier", out var identifier) ||
            !fields.TryGetValue("invite", out var inviteCode))
        {
            return false;
        }

        // Trimmed before the length checks, so surrounding spaces, including ones decoded from
        // '+', don't count.
        identifier = identifier.Trim();
        inviteCode = inviteCode.Trim();
        // The optional fields stay null when absent; NullIfWhiteSpace also turns blank values into
        // null and trims the rest.
        fields.TryGetValue("state", out var state);
        fields.TryGetValue("device_challenge", out var deviceChallenge);
        state = NullIfWhiteSpace(state);
        deviceChallenge = NullIfWhiteSpace(deviceChallenge);

        // Allowed lengths: identifier 1–254, invite 4–100, state up to 256, challenge up to 512. A
        // null optional field passes both its length and character checks.
        if (identifier.Length is > 254 or 0 ||
            inviteCode.Length is < 4 or > 100 ||
            HasUnsafeCharacters(identifier) ||
            HasUnsafeCharacters(inviteCode) ||
            state?.Length > 256 ||
            deviceChallenge?.Length > 512 ||
            HasUnsafeCharacters(state) ||
            HasUnsafeCharacters(deviceChallenge))
        {
            return false;
        }

        // Source keeps the Uri as it was given.
        activation = new JoinActivation(
            identifier,
            inviteCode,
            state,
            deviceChallenge,
            trust,
            uri);
        return true;
    }

    /// <summary>
    /// uri.Query starts with "?" when present. An empty query yields an empty dictionary, and the
    /// caller then fails on the missing identifier.
    /// </summary>
    private static bool TryParseQuery(string query, out Dictionary<string, string> fields)
    {
        fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var source = query.StartsWith("?", StringComparison.Ordinal)
            ? query[1..]
            : query;
        if (source.Length == 0)
        {
            return true;
        }

        foreach (var segment in source.Split('&'))
        {
            // An empty segment, as in "a=1&&b=2" or a trailing "&", rejects the whole query.
            if (segment.Length == 0)
            {
                return false;
            }

            // Splits at the first '=' only, so "state=a=b" gives name "state" and value "a=b". A
            // segment with no '=' gets an empty value.
            var separator = segment.IndexOf('=');
            var rawName = separator < 0 ? segment : segment[..separator];
            var rawValue = separator < 0 ? string.Empty : segment[(separator + 1)..];
            // Escapes are checked before decoding, so a malformed one such as "%zz" rejects the
            // query.
            if (!HasValidPercentEncoding(rawName) || !HasValidPercentEncoding(rawValue))
            {
                return false;
            }

            string name;
            string value;
            try
            {
                name = WebUtility.UrlDecode(rawName);
                value = WebUtility.UrlDecode(rawValue);
            }
            catch (ArgumentException)
            {
                return false;
            }

            // An unknown name rejects the query, and so does a repeated name such as
            // "invite=a&invite=b", because TryAdd fails on the second one.
            if (!KnownQueryFields.Contains(name) || !fields.TryAdd(name, value))
            {
                return false;
            }
        }

        return true;
    }

    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Null counts as safe. Control characters and U+FFFD, which decoding produces for invalid
    /// UTF-8 escapes, are not.
    /// </summary>
    private static bool HasUnsafeCharacters(string? value) =>
        value?.Any(
            static character => char.IsControl(character) ||
                character is '\0' or '\uFFFD') == true;

    /// <summary>
    /// Each '%' must be followed by two hex digits, which are then skipped: for "%4", index 0 + 2
    /// reaches the length 2 and fails, while "%41" passes.
    /// </summary>
    private static bool HasValidPercentEncoding(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] != '%')
            {
                continue;
            }

            if (index + 2 >= value.Length ||
                !Uri.IsHexDigit(value[index + 1]) ||
                !Uri.IsHexDigit(value[index + 2]))
            {
                return false;
            }

            index += 2;
        }

        return true;
    }
}
