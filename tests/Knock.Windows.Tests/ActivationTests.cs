/*
 * Checks ActivationUriParser.TryParseJoin against one shared ActivationUriPolicy. Two links must
 * turn into an activation with the decoded identifier, the invite code and the expected trust
 * level. A long list of near-miss links must be refused, and each refusal must leave the
 * activation null. A stricter policy built without the development opt-in must refuse the custom
 * scheme. The policy constructor must reject a join path that contains a query mark.
 */
using Knock.Windows.Platform.Activation;

namespace Knock.Windows.Tests;

public sealed class ActivationTests
{
    /// <summary>
    /// Allows only the host knock.example and opts into the custom scheme, so both accepted cases
    /// below pass under this one policy.
    /// </summary>
    private static readonly ActivationUriPolicy Policy = new(["knock.example"], allowDevelopmentCustomScheme: true);

    /// <summary>
    /// The HTTPS case writes the host in mixed case with a trailing dot, so host matching must
    /// tolerate both. The %40 in each identifier must decode to @. The extra state parameter is
    /// also accepted.
    /// </summary>
    [Theory]
    [InlineData("knock://join?identifier=ada%40example.com&invite=ABCD-1234", ActivationTrust.DevelopmentCustomScheme)]
    [InlineData("https://KNOCK.example./join?identifier=ada%40example.com&invite=ABCD-1234&state=s1", ActivationTrust.VerifiedHttpsHost)]
    public void JoinLinkBecomesActivation(string link, ActivationTrust trust)
    {
        Assert.True(ActivationUriParser.TryParseJoin(link, Policy, out var activation));
        Assert.Equal("ada@example.com", activation!.Identifier);
        Assert.Equal("ABCD-1234", activation.InviteCode);
        Assert.Equal(trust, activation.Trust);
    }

    /// <summary>
    /// Each link breaks one rule that an accepted link keeps: wrong host, plain http, explicit
    /// port, other path, user info, fragment, an invite one character shorter than ABCD, an unknown
    /// parameter, a repeated identifier, a control character, a missing identifier, a custom-scheme
    /// action other than join, or no URI at all.
    /// </summary>
    [Theory]
    [InlineData("https://evil.example/join?identifier=a&invite=ABCD")]
    [InlineData("http://knock.example/join?identifier=a&invite=ABCD")]
    [InlineData("https://knock.example:8443/join?identifier=a&invite=ABCD")]
    [InlineData("https://knock.example/other?identifier=a&invite=ABCD")]
    [InlineData("https://user@knock.example/join?identifier=a&invite=ABCD")]
    [InlineData("https://knock.example/join?identifier=a&invite=ABCD#x")]
    [InlineData("https://knock.example/join?identifier=a&invite=ABC")]
    [InlineData("https://knock.example/join?identifier=a&invite=ABCD&extra=1")]
    [InlineData("https://knock.example/join?identifier=a&identifier=b&invite=ABCD")]
    [InlineData("https://knock.example/join?identifier=%01&invite=ABCD")]
    [InlineData("https://knock.example/join?invite=ABCD")]
    [InlineData("knock://settings?identifier=a&invite=ABCD")]
    [InlineData("not a link")]
    public void UntrustedOrMalformedLinksAreRefused(string link)
    {
        Assert.False(ActivationUriParser.TryParseJoin(link, Policy, out var activation));
        Assert.Null(activation);
    }

    [Fact]
    public void CustomSchemeNeedsThePolicysConsent()
    {
        var strict = new ActivationUriPolicy(["knock.example"]);
        Assert.False(ActivationUriParser.TryParseJoin("knock://join?identifier=a&invite=ABCD", strict, out _));
        Assert.Throws<ArgumentException>(() => new ActivationUriPolicy(httpsJoinPath: "join?x"));
    }
}
