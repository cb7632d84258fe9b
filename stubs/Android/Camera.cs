// Stand-in for Android's camera2, media and graphics APIs, and for the phone's cameras. Each camera
// is a JPEG "scene" file, named "<id>-<rear|front>.jpg", in the folder that SYDEZO_CAMERA_DIR
// names (by default the Cameras folder beside this library). A capture returns what the scene
// shows at the image reader's size; a scene that can't be read is a camera that fails to open.
// Bitmaps are decoded, scaled and encoded by SkiaSharp.
using SkiaSharp;

namespace Android.Graphics
{
    public enum ImageFormatType { Jpeg = 256 }

    public class Bitmap : Java.Lang.Object
    {
        internal readonly SKBitmap Pixels;

        internal Bitmap(SKBitmap pixels) => Pixels = pixels;

        public enum CompressFormat { Jpeg }

        public static Bitmap CreateScaledBitmap(Bitmap source, int width, int height, bool filter)
            => new(source.Pixels.Resize(new SKImageInfo(width, height),
                filter ? new SKSamplingOptions(SKFilterMode.Linear) : SKSamplingOptions.Default));

        public bool Compress(CompressFormat format, int quality, Stream stream)
            => Pixels.Encode(stream, SKEncodedImageFormat.Jpeg, quality);

        public void Recycle() => Pixels.Dispose();
    }

    public static class BitmapFactory
    {
        public static Bitmap? DecodeByteArray(byte[] data, int offset, int length)
            => SKBitmap.Decode(data.AsSpan(offset, length)) is SKBitmap pixels ? new Bitmap(pixels) : null;
    }
}

namespace Android.Media
{
    using Android.OS;

    public class MediaActionSound : Java.Lang.Object
    {
        /// <summary>
        /// The device's answer comes from SYDEZO_CAPTURE_SOUND ("1" or "true").
        /// </summary>
        public static bool MustPlayShutterSound()
            => Environment.GetEnvironmentVariable("SYDEZO_CAPTURE_SOUND") is "1" or "true";
    }

    public class Image : Java.Lang.Object
    {
        private readonly byte[] Jpeg;

        internal Image(byte[] jpeg, int width, int height) => (Jpeg, Width, Height) = (jpeg, width, height);

        public int Width { get; }
        public int Height { get; }

        public Plane[] GetPlanes() => new[] { new Plane(Java.Nio.ByteBuffer.Wrap(Jpeg)) };

        /// <summary>
        /// Does nothing in this stub, so the bytes stay readable; on Android a closed image
        /// releases its buffers, and using it afterwards throws.
        /// </summary>
        public void Close() { }

        public class Plane : Java.Lang.Object
        {
            internal Plane(Java.Nio.ByteBuffer buffer) => Buffer = buffer;

            public Java.Nio.ByteBuffer Buffer { get; }
        }
    }

    public class ImageReader : Java.Lang.Object
    {
        private readonly Queue<Image> Images = new();
        private IOnImageAvailableListener? Listener;
        private Handler? ListenerHandler;

        private ImageReader(int width, int height)
        {
            (Width, Height) = (width, height);
            Surface = new Android.Views.Surface(this);
        }

        public int Width { get; }
        public int Height { get; }
        public Android.Views.Surface Surface { get; }

        /// <summary>
        /// Format and maxImages are ignored and the queue has no bound, where Android's reader
        /// refuses to hand out more than maxImages images that are not yet closed.
        /// </summary>
        public static ImageReader NewInstance(int width, int height, Android.Graphics.ImageFormatType format, int maxImages)
            => new(width, height);

        public void Close()
        {
            lock (Images) {
                Images.Clear();
            }
        }

        public void SetOnImageAvailableListener(IOnImageAvailableListener listener, Handler handler)
            => (Listener, ListenerHandler) = (listener, handler);

        public Image? AcquireNextImage()
        {
            lock (Images) {
                return Images.TryDequeue(out Image? image) ? image : null;
            }
        }

        internal void Enqueue(Image image)
        {
            lock (Images) {
                Images.Enqueue(image);
            }
            ListenerHandler?.Post(() => Listener?.OnImageAvailable(this));
        }

        public interface IOnImageAvailableListener
        {
            void OnImageAvailable(ImageReader reader);
        }
    }
}

namespace Android.Hardware.Camera2.Params
{
    public class StreamConfigurationMap : Java.Lang.Object
    {
        private readonly Android.Util.Size[] JpegSizes;

        internal StreamConfigurationMap(params Android.Util.Size[] jpegSizes) => JpegSizes = jpegSizes;

        public Android.Util.Size[] GetOutputSizes(int format)
            => format == (int)Android.Graphics.ImageFormatType.Jpeg ? JpegSizes : Array.Empty<Android.Util.Size>();
    }
}

namespace Android.Hardware.Camera2
{
    using Android.Hardware.Camera2.Params;
    using Android.OS;
    using Android.Views;

    public enum LensFacing { Front = 0, Back = 1 }

    public enum EdgeMode { Off = 0, Fast = 1, HighQuality = 2 }

    public enum CameraTemplate { Preview = 1, StillCapture = 2 }

    public enum CameraError { CameraInUse = 1, MaxCamerasInUse = 2, CameraDisabled = 3, CameraDevice = 4, CameraService = 5 }

    public class CameraAccessException : Exception
    {
        public CameraAccessException(string message) : base(message) { }
    }

    public class CameraCharacteristics : Java.Lang.Object
    {
        public class Key
        {
            internal Key(string name) => Name = name;

            internal string Name { get; }
        }

        public static readonly Key LensFacing = new("android.lens.facing");
        public static readonly Key ScalerStreamConfigurationMap = new("android.scaler.streamConfigurationMap");
        public static readonly Key EdgeAvailableEdgeModes = new("android.edge.availableEdgeModes");

        private readonly Dictionary<Key, object> Values;

        internal CameraCharacteristics(Dictionary<Key, object> values) => Values = values;

        public object? Get(Key key) => Values.GetValueOrDefault(key);
    }

    /// <summary>
    /// The phone's cameras, one for each scene file.
    /// </summary>
    public class CameraManager : Java.Lang.Object
    {
        internal static string SceneFolder
            => Environment.GetEnvironmentVariable("SYDEZO_CAMERA_DIR") ?? Path.Combine(AppContext.BaseDirectory, "Cameras");

        private static IEnumerable<string> Scenes
            => Directory.Exists(SceneFolder) ? Directory.GetFiles(SceneFolder, "*.jpg").Order() : Enumerable.Empty<string>();

        private static string IdOf(string scene) => Path.GetFileNameWithoutExtension(scene).Split('-')[0];

        /// <summary>
        /// An unknown id throws CameraAccessException here, where Android's CameraManager throws
        /// IllegalArgumentException for an id that matches no camera.
        /// </summary>
        private static string SceneOf(string cameraId)
            => Scenes.FirstOrDefault(scene => IdOf(scene) == cameraId) ?? throw new CameraAccessException($"No camera {cameraId}");

        public string[] GetCameraIdList() => Scenes.Select(IdOf).ToArray();

        public CameraCharacteristics GetCameraCharacteristics(string cameraId)
        {
            string scene = SceneOf(cameraId);
            using FileStream file = File.OpenRead(scene);
            SKImageInfo info = SKBitmap.DecodeBounds(file);
            return new(new() {
                [CameraCharacteristics.LensFacing] = (int)(scene.EndsWith("-front.jpg") ? Camera2.LensFacing.Front : Camera2.LensFacing.Back),
                [CameraCharacteristics.ScalerStreamConfigurationMap] = new StreamConfigurationMap(
                    new Android.Util.Size(info.Width, info.Height), new Android.Util.Size(info.Width / 2, info.Height / 2)),
                [CameraCharacteristics.EdgeAvailableEdgeModes] = new[] { (int)EdgeMode.Off, (int)EdgeMode.Fast }
            });
        }

        /// <summary>
        /// Opens the camera on the handler's thread: OnOpened, or OnError when its scene can't be read.
        /// </summary>
        public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
        {
            string scene = SceneOf(cameraId);
            handler.Post(() => {
                SKBitmap? view = File.Exists(scene) ? SKBitmap.Decode(scene) : null;
                CameraDevice device = new(view);
                if (view == null) {
                    callback.OnError(device, CameraError.CameraDevice);
                }
                else {
                    callback.OnOpened(device);
                }
            });
        }
    }

    public class CameraDevice : Java.Lang.Object
    {
        private readonly SKBitmap? View;

        internal CameraDevice(SKBitmap? view) => View = view;

        internal bool IsClosed { get; private set; }

        /// <summary>
        /// The template is ignored and the request starts empty, where Android fills in the
        /// template's default settings.
        /// </summary>
        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate template) => new();

        /// <summary>
        /// The outputs are not checked and configuration never fails; Android rejects a capture
        /// aimed at a surface that is not among the session's outputs.
        /// </summary>
        public void CreateCaptureSession(IList<Surface> outputs, CameraCaptureSession.StateCallback callback, Handler handler)
            => handler.Post(() => {
                CameraCaptureSession session = new(this, callback);
                callback.OnConfigured(session);
                callback.OnReady(session);
            });

        /// <summary>
        /// What the scene shows, at the given size, as a JPEG.
        /// </summary>
        internal byte[] Shoot(int width, int height)
        {
            using SKBitmap scaled = View!.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear));
            using SKData jpeg = scaled.Encode(SKEncodedImageFormat.Jpeg, 95);
            return jpeg.ToArray();
        }

        public void Close()
        {
            IsClosed = true;
            View?.Dispose();
        }

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnDisconnected(CameraDevice camera);
            public abstract void OnError(CameraDevice camera, [Android.Runtime.GeneratedEnum] CameraError error);
            public abstract void OnOpened(CameraDevice camera);
        }
    }

    public class CaptureRequest : Java.Lang.Object
    {
        public class Key
        {
            internal Key(string name) => Name = name;

            internal string Name { get; }
        }

        public static readonly Key EdgeMode = new("android.edge.mode");

        internal List<Surface> Targets { get; } = new();

        public class Builder : Java.Lang.Object
        {
            private readonly CaptureRequest Request = new();

            /// <summary>
            /// The value is dropped, so settings such as the edge mode never change the shot;
            /// Android keeps them in the request for the camera to apply.
            /// </summary>
            public void Set(Key key, object value) { }

            public void AddTarget(Surface surface) => Request.Targets.Add(surface);

            public CaptureRequest Build() => Request;
        }
    }

    public class TotalCaptureResult : Java.Lang.Object { }

    public class CaptureFailure : Java.Lang.Object { }

    public class CameraCaptureSession : Java.Lang.Object
    {
        private readonly CameraDevice Device;
        private readonly StateCallback Callback;

        internal CameraCaptureSession(CameraDevice device, StateCallback callback) => (Device, Callback) = (device, callback);

        /// <summary>
        /// Shoots on the handler's thread: each target reader gets the image, then the capture
        /// completes and the session is ready again.
        /// </summary>
        public int Capture(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            handler.Post(() => {
                // A closed device turns the capture into a failure report here, where Android's
                // Capture throws IllegalStateException once the device is closed.
                if (Device.IsClosed) {
                    listener.OnCaptureFailed(this, request, new CaptureFailure());
                    return;
                }
                foreach (Surface target in request.Targets) {
                    target.Reader.Enqueue(new Android.Media.Image(Device.Shoot(target.Reader.Width, target.Reader.Height),
                        target.Reader.Width, target.Reader.Height));
                }
                listener.OnCaptureCompleted(this, request, new TotalCaptureResult());
                Callback.OnReady(this);
            });
            // Always 0, where Android returns a distinct sequence id for each capture.
            return 0;
        }

        /// <summary>
        /// Does nothing here, so later captures still run; Android closes the session and then
        /// refuses new requests.
        /// </summary>
        public void Close() { }

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);
            public abstract void OnConfigureFailed(CameraCaptureSession session);
            public virtual void OnReady(CameraCaptureSession session) { }
        }

        public abstract class CaptureCallback : Java.Lang.Object
        {
            public virtual void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result) { }
            public virtual void OnCaptureFailed(CameraCaptureSession session, CaptureRequest request, CaptureFailure failure) { }
        }
    }
}
