/*
 * Checks how gateway state is turned into what the app's windows show, and whether the windows'
 * XAML bindings match their view models. Snapshot builds a GatewaySnapshot in which each flag
 * switches off one part: configuration, the bridge's availability or connection, the MCP server,
 * or the plugin. Optional error texts can be added. The setup-stage test maps these snapshots to
 * the stage that GatewayWindowsAppRuntime.Present derives. The invitation test checks how fields
 * are copied. The binding test resolves every {Binding} path by reflection.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Knock.Windows.App.Presentation;
using Knock.Windows.App.Runtime;
using Knock.Windows.App.ViewModels;
using Knock.Windows.Contracts;

namespace Knock.Windows.Tests;

public sealed class PresentationTests
{
    private static readonly KnockUser User = new("u", "Ada", "ada", "ada@example.com", new Uri("https://knock.example/a.png"), Samples.Now);

    /// <summary>
    /// The settings carry a device id and a user only when configured, and the bridge gives a
    /// detail message only when it is unavailable.
    /// </summary>
    private static GatewaySnapshot Snapshot(bool available = true, bool connected = true, bool configured = true, bool mcp = true, bool plugin = true, string? mcpError = null, string? connectionError = null) =>
        new(configured,
            new PublicSettings("https://knock.example/", false, true, 0, false, configured ? "d" : null, configured ? User : null),
            new ConnectionState(ConnectionMode.Polling, configured, 0, Error: connectionError),
            new BridgeStatus(available, connected, Account: new BridgeAccount("chatgpt", "ada@example.com"), Detail: available ? null : "Codex was not found."),
            new GatewayRuntimeStatus(mcp, plugin, RealtimeContractReport.KnownV1Mismatch, mcpError));

    [Fact]
    public void SetupStagesFollowTheGatewaySnapshot()
    {
        SetupStage Stage(GatewaySnapshot? snapshot) => GatewayWindowsAppRuntime.Present(snapshot, "1.0.0").SetupStage;

        // No snapshot yet means discovery. An unavailable bridge or an MCP error is an error, and
        // a disconnected bridge or missing configuration needs sign-in. A missing plugin alone
        // means installing.
        Assert.Equal(SetupStage.Discovering, Stage(null));
        Assert.Equal(SetupStage.Ready, Stage(Snapshot()));
        Assert.Equal(SetupStage.Error, Stage(Snapshot(available: false, connected: false)));
        Assert.Equal(SetupStage.NeedsSignIn, Stage(Snapshot(connected: false)));
        Assert.Equal(SetupStage.NeedsSignIn, Stage(Snapshot(configured: false, connectionError: "The invite code does not match.")));
        Assert.Equal(SetupStage.Error, Stage(Snapshot(mcp: false, plugin: false, mcpError: "Port 47771 is taken.")));
        Assert.Equal(SetupStage.InstallingPlugin, Stage(Snapshot(plugin: false)));

        var ready = GatewayWindowsAppRuntime.Present(Snapshot(), "1.0.0");
        Assert.True(ready.IsReady);
        // The gateway version shown is not the 1.0.0 string passed to Present.
        Assert.Equal(("ada", "ada@example.com", "https://knock.example/a.png", "desktop-boundaries.v1"),
            (ready.KnockUsername, ready.KnockIdentifier, ready.KnockAvatarUrl, ready.GatewayVersion));
        // When configuration is missing, the connection error is shown as the attention message.
        Assert.Equal("The invite code does not match.", GatewayWindowsAppRuntime.Present(Snapshot(configured: false, connectionError: "The invite code does not match."), "1").AttentionMessage);
    }

    [Fact]
    public void AnInvitationIsPresentedByItsEventWithItsRecoveryError()
    {
        var invitation = Samples.Invitation() with
        {
            Inviter = new InvitationInviter("Grace", "grace@example.com", new Uri("https://cdn.example/g.png")),
            TaskRecoveryError = "Codex Desktop is closed.",
        };

        var presented = GatewayWindowsAppRuntime.Present(invitation);

        Assert.Equal(new App.Presentation.InvitationPresentation("invite-1", "Grace", "grace@example.com", "Review the release plan", "Review the plan", "https://cdn.example/g.png", "Codex Desktop is closed."), presented);
        // A request note is shown only when the summary differs from the goal; equal text yields
        // null.
        Assert.Null(GatewayWindowsAppRuntime.Present(invitation with { Summary = invitation.Goal }).RequestNote);
    }

    /// <summary>WinUI does not run here: every {Binding} path of a window must name public properties of its DataContext.</summary>
    [Theory]
    [InlineData("src/Knock.Windows.App/Views/InvitationWindow.xaml", typeof(InvitationViewModel))]
    [InlineData("src/Knock.Windows.App/Views/SettingsWindow.xaml", typeof(SettingsViewModel))]
    public void EveryWindowBindingNamesAPropertyOfItsViewModel(string xaml, Type viewModel)
    {
        // Collects attribute values that start with {Binding, with or without Path=, and keeps the
        // dotted path. A bare {Binding} with no path does not match.
        var paths = XDocument.Load(Path.Combine(AppHost.Root, xaml)).Descendants().Attributes()
            .Select(attribute => Regex.Match(attribute.Value, @"^\{Binding\s+(?:Path=)?([\w.]+)"))
            .Where(match => match.Success).Select(match => match.Groups[1].Value).ToList();
        // An empty list would pass every check, so at least one binding must be found.
        Assert.NotEmpty(paths);
        foreach (var path in paths)
        {
            var type = viewModel;
            // Each segment is looked up on the type of the previous segment's property, so for
            // a.b, b is checked on the type of a.
            foreach (var segment in path.Split('.'))
            {
                var property = type.GetProperty(segment);
                Assert.True(property is not null, $"{path}: {type.Name} has no public property {segment}");
                type = property.PropertyType;
            }
        }
    }
}
