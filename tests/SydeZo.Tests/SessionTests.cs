/*
 * Drives the app's whiteboard service end to end. AppDriver.StartAsync starts the app with
 * environment settings such as the camera folder, Service() returns the service, and the sessions
 * it starts put frames into a relay bucket on the shared server. Tests find that bucket by the
 * session's viewer code and read its objects or set viewer activity through RelayState. They cover
 * frame upload and viewer counting, a failing frame handler closing the session, the errors
 * StartSessionAsync raises, and how the default and saved camera index are chosen.
 */
using SydeZo.Mobile.Services;

namespace SydeZo.Tests;

[Collection("server")]
public class SessionTests(ServerFixture server)
{
    [Fact]
    public async Task AStartedSessionPutsFramesOfTheSceneAndCountsViewers()
    {
        var service = (await AppDriver.StartAsync(null, $"SYDEZO_CAMERA_DIR={Scenes.Folder(("0-rear", 400, 300))}")).Service();

        var session = await service.StartSessionAsync();
        var bucket = server.State.FindBucketByCode(session.Viewer.Code)!;
        // Key "h" must hold the full 400x300 capture and "l" the half-size one.
        var still = await server.State.ReadAsync(bucket, "h", 0, default);
        var preview = await server.State.ReadAsync(bucket, "l", 0, default);
        // Marks a viewer active on the bucket, which the session is expected to count within the
        // wait below.
        server.State.SetActivity(bucket, "viewer:test", DateTime.UtcNow);

        Assert.Equal((400, 300), Scenes.SizeOf(still!.Data));
        Assert.Equal((200, 150), Scenes.SizeOf(preview!.Data));
        Assert.True(long.Parse(still.Headers["X-Object-Ticks"]) <= DateTime.UtcNow.Ticks);
        // The four orientation headers must end in W, X, Y and Z; they are sorted because header
        // order is not guaranteed.
        Assert.Equal(new[] { "W", "X", "Y", "Z" }, preview.Headers.Keys.Where(k => k.StartsWith("X-Object-Orientation")).Select(k => k[^1..]).Order());
        Assert.True(await ServerFixture.EventuallyAsync(() => session.ViewerCount == 1));
        await session.StopAsync();
        Assert.Null(service.Session);
    }

    [Fact]
    public async Task AFrameThatFailsClosesTheSessionWithItsError()
    {
        var service = (await AppDriver.StartAsync()).Service();
        var session = await service.StartSessionAsync();

        // A frame handler that throws must end the session and keep its exception as FatalError.
        session.OnFrame += (_, _) => throw new IOException("No space left on device");
        server.State.SetActivity(server.State.FindBucketByCode(session.Viewer.Code)!, "viewer:test", DateTime.UtcNow);

        Assert.True(await ServerFixture.EventuallyAsync(() => service.Session == null));
        Assert.Equal("No space left on device", session.FatalError?.Message);
    }

    [Fact]
    public async Task StartEndsWithNoCameraTheCamerasErrorOrSessionInProgress()
    {
        // An empty folder means no cameras, which must give NoCamera.
        var service = (await AppDriver.StartAsync(null, $"SYDEZO_CAMERA_DIR={Scenes.Folder()}")).Service();

        var none = await Assert.ThrowsAsync<WhiteboardException>(service.StartSessionAsync);
        // The folder changes after the app has started, so the service is expected to enumerate
        // cameras again on each start.
        Environment.SetEnvironmentVariable("SYDEZO_CAMERA_DIR", Scenes.Folder(("0-rear", 0, 0)));
        // The bounded wait makes a start that hangs on the broken camera fail the test instead of
        // stalling it; the open error comes back wrapped as GenericWrapper with the camera's
        // message.
        var broken = await Assert.ThrowsAsync<WhiteboardException>(() => service.StartSessionAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        // The failed start must leave no session behind, or the next start would report
        // SessionInProgress.
        Assert.True(await ServerFixture.EventuallyAsync(() => service.Session == null));
        // With the folder unset, the two-camera set is used, so this start succeeds and the one
        // after it finds a session running.
        Environment.SetEnvironmentVariable("SYDEZO_CAMERA_DIR", null);
        var session = await service.StartSessionAsync();
        var second = await Assert.ThrowsAsync<WhiteboardException>(service.StartSessionAsync);
        await session.StopAsync();

        Assert.Equal((WhiteboardExceptionCode.NoCamera, "No camera found"), (none.Code, none.Message));
        Assert.Equal((WhiteboardExceptionCode.GenericWrapper, "Failed to open camera: Camera Error: CameraDevice"), (broken.Code, broken.Message));
        Assert.Equal(WhiteboardExceptionCode.SessionInProgress, second.Code);
    }

    [Fact]
    public async Task TheDefaultCameraIsTheRearOneWithTheMostPixelsAndASavedIndexPastTheListFallsBackToIt()
    {
        var service = (await AppDriver.StartAsync(null,
            $"SYDEZO_CAMERA_DIR={Scenes.Folder(("0-front", 800, 600), ("1-rear", 320, 240), ("2-rear", 640, 480))}")).Service();

        // Of the rear scenes, index 2 has the most pixels (640x480 = 307 200 against 320x240 = 76
        // 800), so it is the default even though the front scene is larger.
        var defaultIndex = (await service.GetSettingsAndCamerasAsync()).settings.CameraIndex;
        // Index 3 is past the three cameras, so it falls back to 2 while the motion-sensor setting
        // is kept.
        service.UpdateSettings(new AppSettings { CameraIndex = 3, DisableMotionSensors = true });
        var fallen = (await service.GetSettingsAndCamerasAsync()).settings;
        // With only front cameras, index 5 falls back to 1, the one with the most pixels.
        Environment.SetEnvironmentVariable("SYDEZO_CAMERA_DIR", Scenes.Folder(("0-front", 320, 240), ("1-front", 640, 480)));
        service.UpdateSettings(new AppSettings { CameraIndex = 5 });
        var noRear = (await service.GetSettingsAndCamerasAsync()).settings.CameraIndex;

        Assert.Equal(2, defaultIndex);
        Assert.Equal((2, true), (fallen.CameraIndex, fallen.DisableMotionSensors));
        Assert.Equal(1, noRear);
    }
}
