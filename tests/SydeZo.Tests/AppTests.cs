using System.Reflection;
using SydeZo.Mobile.Pages;
using SydeZo.Mobile.Services;
using SydeZo.Shared.Clients.Api;
using SydeZo.Shared.Clients.Relay;

namespace SydeZo.Tests;

/// <summary>
/// The app's jobs, driven from its start on the phone stand-in.
/// </summary>
[Collection("server")]
public class AppTests(ServerFixture server)
{
    /// <summary>
    /// Splits a nine-digit code into three groups of three, as the app shows it: "123456789"
    /// becomes "123-456-789".
    /// </summary>
    private static string Grouped(string code) => $"{code[..3]}-{code[3..6]}-{code[6..]}";

    /// <summary>
    /// Polls for up to 15 seconds until one received payload contains every part as a substring, so
    /// the parts may sit anywhere within that one payload.
    /// </summary>
    private Task<bool> TelemetryArrivesAsync(params string[] parts)
        => ServerFixture.EventuallyAsync(() => server.State.Telemetry.Any(p => parts.All(p.Contains)), 15_000);

    /// <summary>
    /// The same data folder is given to both starts, so the second app must read back the camera id
    /// that the first one wrote to preferences.json.
    /// </summary>
    [Fact]
    public async Task LaunchShowsTheMainPageKeepsTheCameraIdAndSendsMobileStart()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = await AppDriver.StartAsync(data);
        var cameraId = phone.Service().CameraId.ToString();

        Assert.True(await phone.ShowsAsync("[Settings]"));
        Assert.Contains(cameraId, File.ReadAllText(Path.Combine(data, "preferences.json")));
        Assert.Equal(cameraId, (await AppDriver.StartAsync(data)).Service().CameraId.ToString());
        // The doubled braces become literal braces, and the closing brace after the id means
        // cameraId must be the payload's only common property.
        Assert.True(await TelemetryArrivesAsync("\"eventName\":\"MobileStart\"", $"\"commonProperties\":{{\"cameraId\":\"{cameraId}\"}}"));
    }

    [Fact]
    public async Task AServerMinimumAboveTheAppsVersionDisablesStarting()
    {
        // The minimum is raised before the app starts, because the version check that the
        // assertions observe runs at launch.
        server.State.MinimumVersion = "1.0.1";
        try {
            var phone = await AppDriver.StartAsync();

            Assert.True(await phone.ShowsAsync("[Share a Whiteboard] (disabled)"));
            Assert.Contains(phone.Alerts, a => a.StartsWith("Unsupported Version: "));
        }
        finally {
            // The minimum is restored in finally, so later tests on the shared server are not left
            // with a disabled app.
            server.State.MinimumVersion = "1.0.0";
        }
    }

    [Theory]
    [InlineData("1.0.0")]
    [InlineData("0.9.9")]
    [InlineData("1.0")]
    [InlineData("1.x.0")]
    [InlineData(null)]
    public async Task EqualLowerUncomparableOrUnreachableMinimumsLeaveTheAppUsable(string? minimum)
    {
        // The app starts under the usable "1.0.0", and CheckVersionAsync is then called directly
        // under the minimum the test sets.
        var service = (await AppDriver.StartAsync()).Service();
        // For the unreachable case the minimum is set to "9.0.0", so a true result can only come
        // from the server being unreachable and not from a permissive answer.
        server.State.MinimumVersion = minimum ?? "9.0.0";
        // Port 1 on the loopback address is used as the unreachable API for the null case.
        Environment.SetEnvironmentVariable("SYDEZO_API_URL", minimum == null ? "http://127.0.0.1:1/" : server.BaseUri.ToString());

        var usable = await service.CheckVersionAsync();

        // Both settings are restored before the assertion, so a failing case cannot change the
        // environment or the minimum seen by the tests that follow.
        Environment.SetEnvironmentVariable("SYDEZO_API_URL", server.BaseUri.ToString());
        server.State.MinimumVersion = "1.0.0";
        Assert.True(usable);
    }

    [Fact]
    public async Task SharingPutsFramesAndShowsTheCode()
    {
        var phone = await AppDriver.StartAsync();

        var code = await phone.ShareAsync();
        // Sharing created the bucket on the stub server, so the code the page shows maps straight
        // back to that bucket.
        var bucket = server.State.FindBucketByCode(code)!;

        Assert.True(await phone.ShowsAsync($"  {Grouped(code)}\n"));
        var preview = phone.Navigation.Navigation.NavigationStack.OfType<PreviewPage>().Single();
        Assert.Equal($"{server.BaseUri}view {Grouped(code)}", ((IVisualTreeElement)preview).GetVisualTreeDescendants().OfType<Label>().First().Text);
        // Reading with after 0 returns as soon as any version of "h" exists, and gives null only
        // if none is put within the relay's wait.
        Assert.NotNull(await server.State.ReadAsync(bucket, "h", 0, default));
        Assert.Equal("image/jpeg", (await server.State.ReadAsync(bucket, "l", 0, default))!.ContentType);
        Assert.True(await TelemetryArrivesAsync("\"event\":\"MobileSessionStart\"", "Rear camera 0"));
        await phone.HomeAsync();
    }

    [Fact]
    public async Task ADeniedCameraPermissionStartsNothing()
    {
        var phone = await AppDriver.StartAsync(null, "SYDEZO_DENY_CAMERA=1");

        // A denied permission lands back on the main page, which is why the stack must still hold
        // only that one page.
        await phone.TapAsync("Share a Whiteboard", "[Share a Whiteboard]\n");

        Assert.Null(phone.Service().Session);
        Assert.Single(phone.Navigation.Navigation.NavigationStack);
    }

    [Fact]
    public async Task WithoutWiFiTheWarningComesFirstAndContinueGoesOn()
    {
        var phone = await AppDriver.StartAsync(null, "SYDEZO_CELLULAR=1");

        await phone.TapAsync("Share a Whiteboard", "== WiFiWarningPage ==");
        await phone.ShareAsync("Continue");
        await phone.HomeAsync();
    }

    [Fact]
    public async Task ACaptureSoundBringsTheMuteWarningAndContinueGoesOn()
    {
        var phone = await AppDriver.StartAsync(null, "SYDEZO_CAPTURE_SOUND=1");

        await phone.TapAsync("Share a Whiteboard", "== MuteWarningPage ==");
        await phone.ShareAsync("Continue");
        await phone.HomeAsync();
    }

    [Fact]
    public async Task StartFailuresShowTheErrorAndReachTelemetry()
    {
        // A camera folder holding no scene gives "No camera found" on the first tap.
        var phone = await AppDriver.StartAsync(null, $"SYDEZO_CAMERA_DIR={Scenes.Folder()}");

        await phone.TapAsync("Share a Whiteboard", "[Share a Whiteboard]\n");
        // The folder is changed without restarting the app; the second alert shows that the next
        // share reads the new folder.
        Environment.SetEnvironmentVariable("SYDEZO_CAMERA_DIR", Scenes.Folder(("0-rear", 0, 0)));
        await phone.TapAsync("Share a Whiteboard", "[Share a Whiteboard]\n");

        Assert.Equal(new[] { "Error: No camera found", "Error: Failed to open camera: Camera Error: CameraDevice" }, phone.Alerts);
        Assert.True(await TelemetryArrivesAsync("Failed to open camera", phone.Service().CameraId.ToString()));
    }

    [Fact]
    public async Task AViewerClosesTheConnectionInfoAndSpeedsUpUntilGoneForAMinute()
    {
        var phone = await AppDriver.StartAsync();
        var code = await phone.ShareAsync();
        var viewerId = Guid.NewGuid();
        // A known viewer id lets the test later age exactly this client, whose relay name is
        // "viewer:" followed by the id.
        var viewer = (await new SydeZoApiClient().ViewerConnectCodeAsync(code, viewerId)).Relay;
        var relay = new RelayClient(new Uri(viewer.BaseUri), viewer.Bearer);
        var frames = 0;

        relay.SubscribeObject(viewer.Bucket, "l", _ => Interlocked.Increment(ref frames));

        Assert.True(await phone.ShowsAsync("== PreviewPage =="));
        Assert.True(await ServerFixture.EventuallyAsync(() => frames >= 3, 5_000));
        // Subscriptions are cancelled before aging the activity, because any further read would
        // renew the client to the current time. The activity can be renewed as soon as the stored
        // time is more than five seconds old, and 1.1 minutes (66 seconds) is past that.
        relay.CancelAllSubscriptions();
        // SetActivity writes a new "$status" at once, which the app reads as the viewer having
        // been gone for over a minute.
        server.State.SetActivity(viewer.Bucket, $"viewer:{viewerId}", DateTime.UtcNow.AddMinutes(-1.1));
        Assert.True(await phone.ShowsAsync("== ConnectionInfoPage =="));
        await phone.HomeAsync();

        // A code that isn't nine characters long is shown as it is.
        var page = await phone.OnMainAsync(() => new ConnectionInfoPage(DispatchProxy.Create<IWhiteboardSession, ShortCodeSession>()));
        // The proxy's code has five characters, and the label must show "12345" without grouping.
        Assert.Contains(((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Label>(), l => l.Text == "12345");
    }

    public class ShortCodeSession : DispatchProxy
    {
        /// <summary>
        /// Every call on the proxy, whatever the member, returns this one object, so the page can
        /// only use members whose type accepts a ViewerConnectInfo.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
            => new SydeZo.Shared.Clients.Api.Models.ViewerConnectInfo { Url = "http://127.0.0.1/view", Code = "12345" };
    }

    [Fact]
    public async Task StopSharingFromThePreviewPausesAndOffersResumeOrANewSession()
    {
        var phone = await AppDriver.StartAsync();
        var code = await phone.ShareAsync();
        // Marking a viewer as active now is what moves the app from the connection info page to
        // the preview page, where the Stop Sharing button is.
        server.State.SetActivity(server.State.FindBucketByCode(code)!, "viewer:test", DateTime.UtcNow);

        Assert.True(await phone.ShowsAsync("== PreviewPage =="));
        await phone.TapAsync("Stop Sharing", "[Start a New Session]\n");

        Assert.True(await phone.ShowsAsync("[Resume Sharing]\n"));
        Assert.Equal(WhiteboardSessionState.Paused, phone.Service().Session!.State);
        await phone.HomeAsync();
    }

    [Fact]
    public async Task ResumeSharingContinuesTheSameSession()
    {
        var phone = await AppDriver.StartAsync();
        var code = await phone.ShareAsync();
        await phone.TapAsync("Stop Sharing", "[Resume Sharing]\n");

        Assert.Equal(code, await phone.ShareAsync("Resume Sharing"));
        Assert.Equal(WhiteboardSessionState.Active, phone.Service().Session!.State);
        await phone.HomeAsync();

        // A resume whose camera won't open ends in one error, shown by the one preview page left.
        phone = await AppDriver.StartAsync(null, $"SYDEZO_CAMERA_DIR={Scenes.Folder(("0-rear", 320, 240))}");
        await phone.ShareAsync();
        await phone.TapAsync("Stop Sharing", "[Resume Sharing]\n");
        // Three bytes overwrite the 320x240 scene while the session is paused, so the resume fails
        // to open the camera and gives the single alert checked below.
        File.WriteAllBytes(Path.Combine(Environment.GetEnvironmentVariable("SYDEZO_CAMERA_DIR")!, "0-rear.jpg"), new byte[] { 1, 2, 3 });
        await phone.TapAsync("Resume Sharing", "[Share a Whiteboard]\n");

        Assert.Equal("Error: Failed to open camera: Camera Error: CameraDevice", Assert.Single(phone.Alerts));
    }

    [Fact]
    public async Task StartANewSessionClosesTheOldOne()
    {
        var phone = await AppDriver.StartAsync();
        await phone.ShareAsync();
        var old = phone.Service().Session!;
        await phone.TapAsync("Stop Sharing", "[Start a New Session]\n");

        var code = await phone.ShareAsync("Start a New Session");

        Assert.NotEqual(old.Viewer.Code, code);
        Assert.Equal(WhiteboardSessionState.Closed, old.State);
        await phone.HomeAsync();
    }

    [Fact]
    public async Task SettingsAreKeptAndUsedByTheNextSession()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = await AppDriver.StartAsync(data);
        // In the picker's text, parentheses mark the selected item, so the second start must show
        // "(Front camera 1)".
        await phone.TapAsync("Settings", "Select a camera: (Rear camera 0), Front camera 1");
        Assert.True(await phone.PickAsync("Front camera 1"));
        Assert.True(await phone.ToggleAsync("Decreased frame rate mode"));
        Assert.True(await phone.ToggleAsync("Disable motion sensors"));
        await phone.TapAsync("Privacy Policy", "== Settings ==");
        // The browsed list is captured while the Privacy Policy tap is still the latest one.
        var browsed = phone.Browsed;
        Assert.True(await phone.BackAsync());

        phone = await AppDriver.StartAsync(data);
        await phone.TapAsync("Settings", "Select a camera: Rear camera 0, (Front camera 1)\n  Decreased frame rate mode\n  switch on");
        Assert.True(await phone.ShowsAsync("Disable motion sensors\n  switch on"));
        Assert.True(await phone.BackAsync());
        var still = await server.State.ReadAsync(server.State.FindBucketByCode(await phone.ShareAsync())!, "h", 0, default);

        // The still is read from the session started after the restart, so the size shows that the
        // kept camera choice was used.
        Assert.Equal((320, 240), Scenes.SizeOf(still!.Data));
        Assert.Equal("1.00000", still.Headers["X-Object-OrientationW"]);
        Assert.Equal("https://boardcapture-docs.example/docs/privacy.html", Assert.Single(browsed).ToString());
        await phone.HomeAsync();
    }

    [Fact]
    public async Task LeavingTheAppPausesThenClosesTheSession()
    {
        var phone = await AppDriver.StartAsync();
        await phone.ShareAsync();
        var session = phone.Service().Session!;
        var states = new List<WhiteboardSessionState>();
        // The lock guards the list, and only settled states are recorded. The expected order is
        // therefore exactly Active, Paused, Closed.
        session.OnStateChange += (_, state, transitioning) => { lock (states) if (!transitioning) states.Add(state); };

        await phone.HomeAsync();

        Assert.True(await phone.ShowsAsync("[Share a Whiteboard]\n"));
        Assert.Equal(new[] { WhiteboardSessionState.Active, WhiteboardSessionState.Paused, WhiteboardSessionState.Closed }, states);
        Assert.Null(phone.Service().Session);
    }

    [Fact]
    public async Task AMalformedRelayStatusClosesWithTheErrorAndAGoneOneStops()
    {
        var phone = await AppDriver.StartAsync();
        var bucket = server.State.FindBucketByCode(await phone.ShareAsync())!;

        // Writing through the state directly gets past the relay PUT endpoint, which refuses the
        // "$status" key with 403.
        server.State.Put(bucket, "$status", "{ not json"u8.ToArray(), "application/json", System.Collections.Immutable.ImmutableDictionary<string, string>.Empty);
        Assert.True(await phone.ShowsAsync("[Share a Whiteboard]\n"));
        // Removing the bucket completes its pending reads with null. The app then stops without an
        // alert, and the wait below allows up to 30 seconds for this.
        server.State.RemoveBucket(server.State.FindBucketByCode(await phone.ShareAsync())!);

        Assert.True(await phone.ShowsAsync("[Share a Whiteboard]\n", 30_000));
        // Only the malformed status raised an alert, and its JsonException must also reach
        // telemetry tagged with the camera id.
        Assert.StartsWith("Error: ", Assert.Single(phone.Alerts));
        Assert.True(await TelemetryArrivesAsync("System.Text.Json.JsonException", phone.Service().CameraId.ToString()));
    }
}
