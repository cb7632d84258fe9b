/*
 * Checks camera enumeration, capture, a camera that fails to open, and preview drawing, steering
 * the cameras through process environment variables. Each test sets SYDEZO_CAMERA_DIR before
 * calling CameraFactory.EnumerateCamerasAsync, so the variable must be set before enumeration. The
 * class is in the xUnit "server" collection, so it does not run in parallel with the other classes
 * there, which keeps these process-wide variable changes from racing. Scenes.Folder builds the
 * camera folders the tests point at, and the preview test records DrawImage calls through a
 * DispatchProxy canvas.
 */
using System.Reflection;
using Microsoft.Maui.Graphics;
using SydeZo.Mobile;
using SydeZo.Mobile.Camera;

namespace SydeZo.Tests;

[Collection("server")]
public class CameraTests
{
    [Fact]
    public async Task EnumeratesTheDevicesCameras()
    {
        // Clearing the folder left by other tests is needed; otherwise enumeration would list that
        // folder's scenes instead of the two cameras asserted below.
        Environment.SetEnvironmentVariable("SYDEZO_CAMERA_DIR", null);
        Environment.SetEnvironmentVariable("SYDEZO_CAPTURE_SOUND", "1");

        var cameras = (await CameraFactory.EnumerateCamerasAsync()).ToList();

        // Reset right after enumeration and before any assertion can throw, so a failing assert
        // does not leave the sound flag set for later tests.
        Environment.SetEnvironmentVariable("SYDEZO_CAPTURE_SOUND", null);
        Assert.Equal(new[] { "0", "1" }, cameras.Select(c => c.Id));
        Assert.Equal(new[] { CameraDirection.Rear, CameraDirection.Front }, cameras.Select(c => c.Direction));
        Assert.Equal(new[] { "Rear camera 0", "Front camera 1" }, cameras.Select(c => c.DisplayName));
        Assert.Equal((640, 480), (cameras[0].Width, cameras[0].Height));
        Assert.All(cameras, c => Assert.True(c.ProducesCaptureSound));
    }

    [Fact]
    public async Task CapturesHighAsTakenAndLowSmaller()
    {
        // The folder holds a single scene, so Single() fails if enumeration lists anything else.
        Environment.SetEnvironmentVariable("SYDEZO_CAMERA_DIR", Scenes.Folder(("0-rear", 400, 300)));
        var camera = (await CameraFactory.EnumerateCamerasAsync()).Single();

        using var session = await camera.OpenAsync();
        var high = await (await session.CaptureAsync(new CaptureSettings(CaptureQuality.High))).ExportJpegAsync();
        var low = await (await session.CaptureAsync(new CaptureSettings(CaptureQuality.Low))).ExportJpegAsync();

        Assert.Equal((400, 300), Scenes.SizeOf(high));
        // Low quality is expected at half of each side: a 400x300 high capture gives a 200x150 low
        // one.
        Assert.Equal((200, 150), Scenes.SizeOf(low));
    }

    [Fact]
    public async Task ACameraThatWontOpenThrowsCameraException()
    {
        // A zero size makes Scenes write a three-byte file that is not a JPEG, so the camera is
        // still listed but opening it fails.
        Environment.SetEnvironmentVariable("SYDEZO_CAMERA_DIR", Scenes.Folder(("0-rear", 0, 0)));
        var camera = (await CameraFactory.EnumerateCamerasAsync()).Single();
        // The cameras' background threads, by the names the system gives them; a thread may end
        // while they are read.
        int CameraThreads() => Directory.GetDirectories("/proc/self/task").Count(task => {
            // Linux stores thread names in comm cut to 15 characters, hence the truncated prefix.
            try { return File.ReadAllText(task + "/comm").StartsWith("CameraBackgroun"); }
            catch (IOException) { return false; }
        });
        // Counted before the open, so the check below shows that the failed open leaves no extra
        // background thread running.
        var threads = CameraThreads();

        var error = await Assert.ThrowsAsync<CameraException>(camera.OpenAsync);

        Assert.Equal("Failed to open camera: Camera Error: CameraDevice", error.Message);
        // The check uses <= rather than == because unrelated camera threads may end in the
        // meantime.
        Assert.True(CameraThreads() <= threads);
    }

    [Fact]
    public void PreviewDrawsTheLatestDecodedFrame()
    {
        var drawable = new PreviewCanvasDrawable();
        // DispatchProxy.Create builds an ICanvas whose every call goes to RecordingCanvas.Invoke;
        // the cast back gives access to the recorded images.
        var canvas = DispatchProxy.Create<ICanvas, RecordingCanvas>();
        var drawn = (RecordingCanvas)(object)canvas;

        // This draw comes before any frame, and the final count of 2 shows that it draws no image.
        drawable.Draw(canvas, new RectF(0, 0, 10, 10));
        drawable.OnFrame(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Cameras", "1-front.jpg")));
        drawable.Draw(canvas, new RectF(0, 0, 10, 10));
        // Undecodable bytes throw, yet the next draw records the same image instance as before, so
        // a failed frame keeps the last decoded one.
        Assert.ThrowsAny<Exception>(() => drawable.OnFrame(new byte[] { 1, 2, 3 }));
        drawable.Draw(canvas, new RectF(0, 0, 10, 10));

        Assert.Equal(2, drawn.Images.Count);
        Assert.Same(drawn.Images[0], drawn.Images[1]);
        // The longer side of 320 pins which decoded image was drawn.
        Assert.Equal(320, Math.Max(drawn.Images[0].Width, drawn.Images[0].Height));
    }

    public class RecordingCanvas : DispatchProxy
    {
        public List<Microsoft.Maui.Graphics.IImage> Images { get; } = new();

        /// <summary>
        /// Only DrawImage's first argument, the image, is kept; every other canvas call is ignored
        /// and returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method?.Name == nameof(ICanvas.DrawImage)) {
                Images.Add((Microsoft.Maui.Graphics.IImage)args![0]!);
            }
            return null;
        }
    }
}
