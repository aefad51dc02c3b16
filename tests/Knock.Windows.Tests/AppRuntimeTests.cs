using System.Text.Json.Nodes;
using Knock.Stubs.KnockCloud;
using Knock.Windows.App.Composition;
using Knock.Windows.App.Presentation;
using Knock.Windows.App.Runtime;
using Knock.Windows.App.ViewModels;

namespace Knock.Windows.Tests;

[Collection(AppHostCollection.Name)]
public sealed class AppRuntimeTests : IAsyncLifetime
{
    /// <summary>
    /// InitializeAsync assigns this before each test runs.
    /// </summary>
    private AppHost _host = null!;
    /// <summary>
    /// Set only by StartAsync, so DisposeAsync shuts that runtime down; a runtime a test creates
    /// itself must be shut down by that test.
    /// </summary>
    private IWindowsAppRuntime? _runtime;

    public async Task InitializeAsync() => _host = await AppHost.StartAsync();

    public async Task DisposeAsync()
    {
        if (_runtime is not null) await _runtime.ShutdownAsync();
        await _host.DisposeAsync();
    }

    private async Task<IWindowsAppRuntime> StartAsync()
    {
        _runtime = WindowsAppComposition.CreateProductionRuntime();
        await _runtime.InitializeAsync();
        return _runtime;
    }

    /// <summary>Start, open the join link, then finish setup: the device registers and ChatGPT signs in.</summary>
    private async Task<(IWindowsAppRuntime Runtime, CreatedRoom Room)> JoinAsync()
    {
        var room = await _host.Cloud.InviteAsync("ada@example.com", "Review the release plan");
        var runtime = await StartAsync();
        Assert.Equal(SetupStage.NeedsSignIn, runtime.CurrentGateway.SetupStage);
        // Activation handling sits on IActivationAwareWindowsAppRuntime, so the runtime is cast to
        // it; the cast throws if the runtime does not implement it.
        Assert.True(await ((IActivationAwareWindowsAppRuntime)runtime).HandleActivationUriAsync(new Uri(room.JoinLink)));
        // The setup error message becomes the assertion message when setup fails.
        var setup = await runtime.RetrySetupAsync();
        Assert.True(setup.Succeeded, setup.ErrorMessage);
        return (runtime, room);
    }

    /// <summary>
    /// Waits through Eventually.WaitAsync until the runtime's current invitation has the given
    /// event id.
    /// </summary>
    private static Task<InvitationPresentation?> InvitationAsync(IWindowsAppRuntime runtime, string eventId) =>
        Eventually.WaitAsync(() => Task.FromResult(runtime.CurrentInvitation), current => current?.Id == eventId);

    /// <summary>
    /// Picks the one Desktop thread that has at least one turn; Single throws when there are none
    /// or several, so a test that expects exactly one opened task fails here.
    /// </summary>
    private JsonObject DesktopThread() =>
        (JsonObject)_host.Desktop!.Snapshot()["threads"]!.AsObject().Single(thread => thread.Value!["turns"]!.AsArray().Count > 0).Value!;

    [Fact]
    public async Task StartingWithoutCodexOrSignInShowsWhatSetupNeeds()
    {
        // AppHost already saved the original value, so this override is restored when the host is
        // disposed.
        Environment.SetEnvironmentVariable("KNOCK_CODEX_EXECUTABLE", Path.Combine(_host.Directory, "missing", "codex"));
        var missing = WindowsAppComposition.CreateProductionRuntime();
        await missing.InitializeAsync();
        Assert.Equal((SetupStage.Error, false), (missing.CurrentGateway.SetupStage, missing.CurrentGateway.CodexDetected));
        Assert.Contains("does not exist", missing.CurrentGateway.AttentionMessage);
        await missing.ShutdownAsync();

        // With the variable removed, the test expects the runtime to report that Codex was not
        // found rather than that a path does not exist.
        Environment.SetEnvironmentVariable("KNOCK_CODEX_EXECUTABLE", null);
        var runtime = await StartAsync();
        Assert.Equal(SetupStage.Error, runtime.CurrentGateway.SetupStage);
        Assert.Contains("Codex was not found", runtime.CurrentGateway.AttentionMessage);
    }

    [Fact]
    public async Task AJoinLinkAndSetupMakeKnockReadyAndShowTheInvitation()
    {
        var (runtime, room) = await JoinAsync();

        var gateway = runtime.CurrentGateway;
        Assert.True(gateway.IsReady);
        Assert.Equal(("ada@example.com", "ada@example.com"), (gateway.KnockIdentifier, gateway.LocalAccountName));
        // Setup must add the Knock plugin section to config.toml in the Codex home.
        Assert.Contains("[plugins.\"knock@knock-local\"]", await File.ReadAllTextAsync(Path.Combine(_host.CodexHome, "config.toml")));
        using var http = new HttpClient();
        // The test expects a local health endpoint on loopback port 47771 to report ready.
        Assert.Contains("\"ready\":true", await http.GetStringAsync("http://127.0.0.1:47771/health"));
        var invitation = await InvitationAsync(runtime, room.Invitation.Id);
        Assert.Equal("Review the release plan", invitation!.Goal);
        Assert.Equal("host", invitation.InviterDisplayName);
        var settings = Path.Combine(_host.DataFolder, "settings.json");
        // Rereads settings.json until the saved lastCursor reaches at least the invitation's
        // global cursor.
        await Eventually.WaitAsync(async () => JsonNode.Parse(await File.ReadAllTextAsync(settings))!["settings"]!["lastCursor"]!.GetValue<long>(),
            cursor => cursor >= room.Invitation.GlobalCursor);
    }

    [Fact]
    public async Task AcceptingOpensAVisibleTaskThatNewRoomEventsContinue()
    {
        var (runtime, room) = await JoinAsync();
        var viewModel = new InvitationViewModel(runtime);
        var closed = false;
        // Subscribes before AcceptAsync so that a close request raised during accept is seen.
        viewModel.CloseRequested += (_, _) => closed = true;
        viewModel.Load((await InvitationAsync(runtime, room.Invitation.Id))!);

        await viewModel.AcceptAsync();

        // ErrorMessage is shown only if the window did not ask to close.
        Assert.True(closed, viewModel.ErrorMessage);
        Assert.Null(runtime.CurrentInvitation);
        var thread = DesktopThread();
        Assert.Contains("Review the release plan", thread["turns"]![0]!["prompts"]![0]!.GetValue<string>());
        Assert.Equal("projectless", thread["state"]!["workspaceKind"]!.GetValue<string>());
        var workspace = thread["state"]!["cwd"]!.GetValue<string>();
        // The accepted task gets a projectless workspace under the HOME set by AppHost, with an
        // outputs folder already made.
        Assert.True(Directory.Exists(Path.Combine(workspace, "outputs")));
        Assert.StartsWith(Path.Combine(_host.Directory, "home"), workspace);
        // Backslashes are doubled because JSON text escapes them: a Windows path a\b is stored as
        // a\\b.
        Assert.Contains(workspace.Replace("\\", "\\\\"), await File.ReadAllTextAsync(Path.Combine(_host.DataFolder, "codex-room-threads.json")));
        // After accepting, every guest participant in the room must show as joined.
        Assert.All((await _host.Cloud.RoomAsync(room.RoomId)).Participants.Where(p => p.Side == "guest"), p => Assert.Equal("joined", p.MembershipStatus));

        // A remote question aimed at the guest side must reach the same Desktop thread as a second
        // prompt in its first turn, naming the knock_answer_question tool.
        await _host.Cloud.RemoteEventAsync(room.RoomId, new RemoteEventRequest("agent.question", TargetSide: "guest", CorrelationId: "corr-1",
            Payload: new() { ["question"] = "Which release branch?" }));
        var prompts = await Eventually.WaitAsync(() => Task.FromResult(DesktopThread()["turns"]![0]!["prompts"]!.AsArray()), all => all.Count == 2);
        Assert.Contains("Which release branch?", prompts[1]!.GetValue<string>());
        Assert.Contains("knock_answer_question", prompts[1]!.GetValue<string>());
    }

    [Fact]
    public async Task AnAcceptedTaskThatCouldNotOpenIsRetriedFromTheWindow()
    {
        var (runtime, room) = await JoinAsync();
        var viewModel = new InvitationViewModel(runtime);
        viewModel.Load((await InvitationAsync(runtime, room.Invitation.Id))!);
        // Desktop is stopped before accepting, so opening the task has nothing to connect to.
        await _host.StopDesktopAsync();

        await viewModel.AcceptAsync();
        Assert.Equal(InvitationVisualState.AcceptedTaskNeedsRetry, viewModel.State);
        await viewModel.RetryAcceptedTaskAsync();
        // A retry while Desktop is still down keeps the retry state and reports that the task did
        // not open.
        Assert.Equal(InvitationVisualState.AcceptedTaskNeedsRetry, viewModel.State);
        Assert.Contains("did not open task", viewModel.ErrorMessage);

        _host.StartDesktop();
        var closed = false;
        viewModel.CloseRequested += (_, _) => closed = true;
        await viewModel.RetryAcceptedTaskAsync();
        Assert.True(closed, viewModel.ErrorMessage);
        // One turn means that only the successful retry opened the task.
        Assert.Single(DesktopThread()["turns"]!.AsArray());

        // Removing auth.json signs Codex out. With Desktop running, the second invitation's retry
        // must fail for the missing ChatGPT sign-in.
        File.Delete(Path.Combine(_host.CodexHome, "auth.json"));
        var second = await _host.Cloud.InviteAsync("ada@example.com", "Write the changelog");
        viewModel.Load((await InvitationAsync(runtime, second.Invitation.Id))!);
        await viewModel.AcceptAsync();
        await viewModel.RetryAcceptedTaskAsync();
        Assert.Equal(InvitationVisualState.AcceptedTaskNeedsRetry, viewModel.State);
        Assert.Contains("signed-in ChatGPT account", viewModel.ErrorMessage);
    }

    [Fact]
    public async Task DecliningNeedsAReasonAndAClosedRoomIsNoLongerAvailable()
    {
        var (runtime, room) = await JoinAsync();
        var viewModel = new InvitationViewModel(runtime);
        viewModel.Load((await InvitationAsync(runtime, room.Invitation.Id))!);

        viewModel.BeginDecline();
        await viewModel.SubmitNoteAsync();
        // Submitting with an empty note keeps the note editor open with a message, and nothing is
        // sent.
        Assert.Equal((InvitationVisualState.EditingNote, "Add a reason before sending the decline."), (viewModel.State, viewModel.ErrorMessage));
        viewModel.Note = "Out this week";
        await viewModel.SubmitNoteAsync();
        var declined = await _host.Cloud.RoomAsync(room.RoomId);
        Assert.Equal("declined", declined.Room.Status);
        // The reason must arrive in the declineReason payload of the room's last event.
        Assert.Contains("Out this week", declined.Events[^1].Payload["declineReason"].GetString());

        var expiring = await _host.Cloud.InviteAsync("ada@example.com", "Fix the flaky build");
        viewModel.Load((await InvitationAsync(runtime, expiring.Invitation.Id))!);
        // The control endpoint expires the room between loading and accepting, so accepting must
        // show Unavailable and clear the current invitation.
        await _host.Cloud.Http.PostAsync($"control/rooms/{expiring.RoomId}/expire", null);
        await viewModel.AcceptAsync();
        Assert.Equal(InvitationVisualState.Unavailable, viewModel.State);
        Assert.Null(runtime.CurrentInvitation);
    }

    [Fact]
    public async Task SettingsChangeTheAccountRepairDisconnectAndReset()
    {
        var (runtime, _) = await JoinAsync();
        var settings = new SettingsViewModel(runtime);

        settings.BeginUsernameEdit();
        // "a!" must not be saveable, while "ada.lovelace" saves and updates both the shown value
        // and the message.
        settings.UsernameDraft = "a!";
        Assert.False(settings.CanSaveUsername);
        settings.UsernameDraft = "ada.lovelace";
        await settings.SaveUsernameAsync();
        Assert.Equal(("ada.lovelace", "Username updated."), (settings.KnockUsernameValue, settings.Message));

        Assert.True((await runtime.UploadAvatarAsync(new byte[] { 7, 7 }, "image/png")).Succeeded);
        var avatar = runtime.CurrentGateway.KnockAvatarUrl!;
        Assert.Equal(new byte[] { 7, 7 }, await _host.Cloud.Http.GetByteArrayAsync(avatar));
        Assert.True((await runtime.ResetAvatarAsync()).Succeeded);
        // Resetting must produce a different avatar URL.
        Assert.NotEqual(avatar, runtime.CurrentGateway.KnockAvatarUrl);

        // The per-user Startup shortcut is a Windows shell link; elsewhere enabling it fails and the setting stays off.
        var launch = await runtime.UpdateLaunchAtLoginAsync(true);
        Assert.Equal(OperatingSystem.IsWindows(), launch.Succeeded);
        Assert.Equal(OperatingSystem.IsWindows(), runtime.CurrentGateway.LaunchAtLogin);

        // Repair must leave credential.json in place; Disconnect then deletes it and returns setup
        // to sign-in with the cloud marked unreachable.
        Assert.True((await runtime.RepairAsync()).Succeeded);
        Assert.True(File.Exists(Path.Combine(_host.DataFolder, "credential.json")));
        Assert.True((await runtime.DisconnectAsync()).Succeeded);
        Assert.Equal((SetupStage.NeedsSignIn, false), (runtime.CurrentGateway.SetupStage, runtime.CurrentGateway.KnockCloudReachable));
        Assert.False(File.Exists(Path.Combine(_host.DataFolder, "credential.json")));

        // Reset must delete settings.json and clear the Knock username.
        Assert.True((await runtime.ResetAsync()).Succeeded);
        Assert.False(File.Exists(Path.Combine(_host.DataFolder, "settings.json")));
        Assert.Null(runtime.CurrentGateway.KnockUsername);
    }
}
