/*
 * Hosts the Knock cloud endpoints in-process for a test and offers typed helpers over its control
 * routes. StartAsync builds a slim web app with logging removed and binds it to port 0 on
 * loopback. It then maps the endpoints over a fresh KnockCloudState and reads the bound address
 * back from the server. InviteAsync, RemoteEventAsync and RoomAsync call the control routes
 * through one HttpClient with the contract JSON options; the first two throw on a non-success
 * status. Eventually re-reads a value every 50 ms until a condition holds or a deadline passes.
 */
using System.Net.Http.Json;
using Knock.Stubs.KnockCloud;
using Knock.Windows.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Knock.Windows.Tests;

/// <summary>Runs the Knock cloud stand-in on a loopback port for one test, with the collaborator's controls.</summary>
internal sealed class KnockCloudHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private KnockCloudHost(WebApplication app, Uri baseUri)
    {
        _app = app;
        BaseUri = baseUri;
        // BaseAddress ends in the slash added by StartAsync, so relative paths such as
        // control/rooms resolve beneath it instead of replacing its last segment.
        Http = new HttpClient { BaseAddress = baseUri };
    }

    public Uri BaseUri { get; }

    public HttpClient Http { get; }

    public static async Task<KnockCloudHost> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port, so concurrent hosts do not collide; the real
        // address is known only after the app starts.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        // Each host gets its own state, so rooms and devices created in one test are not seen by
        // another.
        KnockCloudEndpoints.Map(app, new KnockCloudState());
        await app.StartAsync();
        // With a single URL configured, exactly one address is expected, and Single throws if
        // there is any other count.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        return new KnockCloudHost(app, new Uri(address + "/"));
    }

    public async Task<CreatedRoom> InviteAsync(string identifier, string goal, int? expiresInSeconds = null)
    {
        var response = await Http.PostAsJsonAsync("control/rooms", new CreateRoomRequest(identifier, goal, ExpiresInSeconds: expiresInSeconds), ContractJson.Options);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<CreatedRoom>(ContractJson.Options))!;
    }

    public async Task<RoomEvent> RemoteEventAsync(string roomId, RemoteEventRequest request)
    {
        var response = await Http.PostAsJsonAsync($"control/rooms/{roomId}/events", request, ContractJson.Options);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<RoomEventResponse>(ContractJson.Options))!.Event;
    }

    public async Task<RoomDetail> RoomAsync(string roomId) =>
        (await Http.GetFromJsonAsync<RoomDetail>($"control/rooms/{roomId}", ContractJson.Options))!;

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.DisposeAsync();
    }
}

internal static class Eventually
{
    /// <summary>
    /// The deadline is checked after each read, so the value read just past the deadline is still
    /// tested before timing out. The TimeoutException message includes the last value read.
    /// </summary>
    public static async Task<T> WaitAsync<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await read();
            if (done(value)) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The expected state was not reached: " + value);
            await Task.Delay(50);
        }
    }
}
