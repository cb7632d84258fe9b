/*
 * Starts the server on a loopback port picked by the system and publishes its address in
 * SYDEZO_API_URL. xUnit creates one instance for the "server" collection and shares it, and
 * InitializeAsync must finish before any test so that the variable is set. RelayState, taken from
 * the app's services, lets tests inspect and change server state. EventuallyAsync polls a
 * condition every 50 ms until it holds or the time runs out.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using SydeZo.Shared.Clients.Api;
using SydeZo.Shared.Clients.Api.Models;
using SydeZo.Stubs.Server;

namespace SydeZo.Tests;

/// <summary>
/// The server stand-in on loopback, which every client made with the default address reaches.
/// </summary>
public class ServerFixture : IAsyncLifetime
{
    private WebApplication App = null!;
    public Uri BaseUri { get; private set; } = null!;
    public RelayState State => App.Services.GetRequiredService<RelayState>();

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; the real address is read back after start.
        App = StubServer.Build("--urls", "http://127.0.0.1:0");
        await App.StartAsync();
        // The trailing slash makes relative URIs resolve beneath the base instead of replacing its
        // last segment.
        BaseUri = new(App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");
        Environment.SetEnvironmentVariable("SYDEZO_API_URL", BaseUri.ToString());
    }

    public Task DisposeAsync() => App.StopAsync();

    public Task<CameraConnectResult> ConnectCameraAsync() => new SydeZoApiClient().CameraConnectAnonymousAsync(Guid.NewGuid());

    /// <summary>
    /// Waits until the condition holds, for at most the given time.
    /// </summary>
    public static Task<bool> EventuallyAsync(Func<bool> condition, int milliseconds = 10_000)
        => EventuallyAsync(() => Task.FromResult(condition()), milliseconds);

    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, int milliseconds = 10_000)
    {
        // The condition is checked first, so one that already holds returns true at once. waited
        // counts only the delays, not the time the condition takes, so the real wait can be
        // longer. With 10 000 ms, the condition runs up to 202 times across 201 delays before
        // false is returned.
        for (var waited = 0; !await condition(); waited += 50) {
            if (waited > milliseconds) {
                return false;
            }
            await Task.Delay(50);
        }
        return true;
    }
}

/// <summary>
/// Binds the fixture to the "server" collection, so every class marked with it shares one running
/// server.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
