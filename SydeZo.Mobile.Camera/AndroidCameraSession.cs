/*
 * Opens an Android camera through Camera2, keeps one capture session that targets a single-image
 * JPEG reader, and turns each still capture into a frame of encoded bytes. CreateAsync builds the
 * session, which starts a background handler thread, and then OpenAsync opens the device and
 * configures the capture session in turn, awaiting a callback for each step. Every platform
 * callback runs on that thread and reports back by setting one of three auto-reset events;
 * failures also set IsClosed and CloseReason before waking waiters. CaptureAsync waits for the
 * session to be ready, sends one request, waits for its result and then for the image. Close
 * releases everything and wakes all waiters so that pending calls throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Nito.AsyncEx;

namespace SydeZo.Mobile.Camera
{
    /// <summary>
    /// A capture session for cameras on an Android device.
    /// </summary>
    class AndroidCameraSession : ICameraSession
    {
        /// <summary>
        /// Creates a capture session asynchronously.
        /// </summary>
        /// <param name="manager">The camera manager for opening the next capture session.</param>
        /// <param name="camera">The camera to use.</param>
        /// <returns>A task to create the capture session.</returns>
        public static async Task<AndroidCameraSession> CreateAsync(CameraManager manager, ICamera camera)
        {
            // The constructor starts the background thread before OpenAsync passes its handler to
            // the camera calls.
            AndroidCameraSession session = new();
            await session.OpenAsync(manager, camera);
            return session;
        }

        /// <summary>
        /// Device, capture session and image callbacks are all delivered on this thread, so the
        /// events below are set from it and awaited from the caller's context.
        /// </summary>
        private HandlerThread BackgroundThread { get; }
        private Handler BackgroundHandler { get; }
        private CameraCharacteristics Capabilities { get; set; }
        private CameraDevice Device { get; set; }
        private ImageReader ImageReader { get; set; }
        private CameraCaptureSession CaptureSession { get; set; }
        /// <summary>
        /// Shared by the open step, the session configure step and each capture result; the steps
        /// await one after another, so one signal wakes the single step that is waiting.
        /// </summary>
        private AsyncAutoResetEvent StateChangeEvent { get; } = new AsyncAutoResetEvent();
        private AsyncAutoResetEvent ImageReadyEvent { get; } = new AsyncAutoResetEvent();
        /// <summary>
        /// Set by OnReady when the session has no pending requests; being auto-reset, each
        /// CaptureAsync consumes one signal, so a second capture waits until the session reports
        /// ready again.
        /// </summary>
        private AsyncAutoResetEvent CameraReadyEvent { get; } = new AsyncAutoResetEvent();

        /// <summary>
        /// Set by Close and by the failure callbacks; every waiter re-checks it after waking
        /// because the same events are set to wake them on shutdown.
        /// </summary>
        private bool IsClosed { get; set; }
        private string CloseReason { get; set; }

        private AndroidCameraSession()
        {
            BackgroundThread = new HandlerThread("CameraBackgroundThread");
            BackgroundThread.Start();
            Looper looper = BackgroundThread.Looper;
            // A null looper means the thread is not running, and no handler could deliver
            // callbacks.
            if (looper == null)
            {
                throw new CameraException("Failed to get looper");
            }
            BackgroundHandler = new Handler(looper);
        }

        private async Task OpenAsync(CameraManager manager, ICamera camera)
        {
            try
            {
                // Get the basic capabilities.
                Capabilities = manager.GetCameraCharacteristics(camera.Id);

                // Open the device.
                manager.OpenCamera(camera.Id, new DeviceStateCallback(this), BackgroundHandler);
                // Woken by OnOpened, or by OnError or OnDisconnected, in which case IsClosed is
                // set and this throws with their reason.
                await WaitForStateChange();

                // Initialize an image reader which will be used to capture still photos.
                ImageReader = ImageReader.NewInstance(camera.Width, camera.Height, ImageFormatType.Jpeg, 1);
                // The reader's surface is the only output configured, so the session can deliver
                // captures only to that reader, which holds at most one image at a time.
                List<Surface> surfaces = new();
                surfaces.Add(ImageReader.Surface);
                ImageReader.SetOnImageAvailableListener(new ImageAvailableCallback(this), BackgroundHandler);

                // Start a capture session
                Device.CreateCaptureSession(surfaces, new CaptureSessionStateCallback(this), BackgroundHandler);
                // Woken by OnConfigured, which stores CaptureSession, or by OnConfigureFailed,
                // which marks the session closed.
                await WaitForStateChange();
            }
            catch (Exception ex)
            {
                // Any failure, including a close reason raised by WaitForStateChange, reaches the
                // caller as a CameraException with this prefix, after whatever was opened is closed.
                Dispose();
                // The message keeps the inner reason, e.g. "Failed to open camera: Camera
                // Disconnected".
                throw new CameraException("Failed to open camera: " + ex.Message, ex);
            }
        }

        public async Task<ICameraFrame> CaptureAsync(CaptureSettings settings)
        {
            try
            {
                // Blocks until OnReady, or until a close or failure sets this event so the check
                // below throws.
                await CameraReadyEvent.WaitAsync();
                if (IsClosed)
                {
                    throw new CameraException(CloseReason);
                }

                // Setup a new capture request
                CaptureRequest.Builder builder = Device.CreateCaptureRequest(CameraTemplate.StillCapture);
                // The key may be absent, giving null, in which case the request keeps the
                // template's edge mode.
                int[] edgeModes = (int[])Capabilities.Get(CameraCharacteristics.EdgeAvailableEdgeModes);
                if (edgeModes != null && edgeModes.Contains((int)global::Android.Hardware.Camera2.EdgeMode.Off))
                {
                    builder.Set(CaptureRequest.EdgeMode, (int)global::Android.Hardware.Camera2.EdgeMode.Off);
                }
                // Without this target the request would have no output and no image would reach
                // the reader.
                builder.AddTarget(ImageReader.Surface);

                // A new callback per request keeps Success tied to this capture alone.
                CaptureSessionCaptureCallback callback = new(this);
                CaptureSession.Capture(
                    builder.Build(),
                    callback,
                    BackgroundHandler);

                // Wait for the request to complete (the imaging may continue to process later)
                await WaitForStateChange();
                // Success is false when OnCaptureFailed woke the wait; a close instead makes
                // WaitForStateChange throw.
                if (!callback.Success)
                {
                    throw new CameraException("Capture error");
                }

                // Wait for the image to get ready
                Image image;
                // The image may already be queued once the result arrives, so the reader is polled
                // first and the event is awaited only while it returns null.
                while ((image = ImageReader.AcquireNextImage()) == null)
                {
                    await ImageReadyEvent.WaitAsync();
                    if (IsClosed)
                    {
                        throw new CameraException(CloseReason);
                    }
                }

                // Convert the photo into a byte array
                using (image)
                {
                    // A JPEG image has one plane holding the compressed bytes; Remaining gives the
                    // count from the buffer's position to its limit.
                    Java.Nio.ByteBuffer buffer = image.GetPlanes()[0].Buffer;
                    byte[] bytes = new byte[buffer.Remaining()];
                    buffer.Get(bytes);

                    // Encode it into a frame
                    AndroidCameraFrame frame = new(bytes, image.Width, image.Height, settings.Quality);

                    // Close the image.
                    image.Close();

                    // Return it!
                    return frame;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a CameraException thrown above, is wrapped again, e.g.
                // "Capture failed: Capture error".
                throw new CameraException("Capture failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Each resource is nulled after release, so a second call from Dispose or the finalizer
        /// skips it.
        /// </summary>
        private void Close()
        {
            if (CaptureSession != null)
            {
                CaptureSession.Close();
                CaptureSession.Dispose();
                CaptureSession = null;
            }

            if (Device != null)
            {
                Device.Close();
                Device.Dispose();
                Device = null;
            }

            if (ImageReader != null)
            {
                ImageReader.Close();
                ImageReader.Dispose();
                ImageReader = null;
            }

            // QuitSafely lets already-queued callbacks run; Join waits at most 1000 ms for the
            // thread to end.
            BackgroundThread.QuitSafely();
            BackgroundThread.Join(1000);

            // This overwrites any reason a callback stored earlier.
            CloseReason = "Close Requested";
            IsClosed = true;
            // Waking all three events makes any open or capture still waiting throw with the close
            // reason.
            StateChangeEvent.Set();
            CameraReadyEvent.Set();
            ImageReadyEvent.Set();
        }

        /// <summary>
        /// Destructor for a session.
        /// </summary>
        ~AndroidCameraSession()
        {
            // Runs Close only when Dispose was not called, since Dispose suppresses finalization.
            Close();
        }

        /// <summary>
        /// Disposes a session.
        /// </summary>
        public void Dispose()
        {
            Close();
            // Close has already run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Waits for the state change event.
        /// </summary>
        /// <returns>A task to wait for the next state change.</returns>
        private async Task WaitForStateChange()
        {
            // Consumes one signal, then turns a failure or close that raised it into an exception.
            await StateChangeEvent.WaitAsync();
            if (IsClosed)
            {
                throw new CameraException(CloseReason);
            }
        }

        /// <summary>
        /// A device state callback for open/close events.
        /// </summary>
        class DeviceStateCallback : CameraDevice.StateCallback
        {
            /// <summary>
            /// The owning session whose fields and events these callbacks update.
            /// </summary>
            private AndroidCameraSession Session { get; }

            public DeviceStateCallback(AndroidCameraSession session)
            {
                Session = session;
            }

            public override void OnDisconnected(CameraDevice camera)
            {
                // Reason is set before the flag and events, so a woken waiter reads it.
                Session.CloseReason = "Camera Disconnected";
                Session.IsClosed = true;
                Session.StateChangeEvent.Set();
                // A capture may be waiting for the session or its image instead.
                Session.CameraReadyEvent.Set();
                Session.ImageReadyEvent.Set();
            }

            public override void OnError(CameraDevice camera, [GeneratedEnum] CameraError error)
            {
                // Stored so that closing the session closes the device too.
                Session.Device = camera;
                // The message includes the platform error value.
                Session.CloseReason = $"Camera Error: {error}";
                Session.IsClosed = true;
                Session.StateChangeEvent.Set();
                Session.CameraReadyEvent.Set();
                Session.ImageReadyEvent.Set();
            }

            public override void OnOpened(CameraDevice camera)
            {
                // Stored before signalling so OpenAsync can use Device as soon as it wakes.
                Session.Device = camera;
                Session.StateChangeEvent.Set();
            }
        }

        /// <summary>
        /// A capture session callback for open/close events.
        /// </summary>
        class CaptureSessionStateCallback : CameraCaptureSession.StateCallback
        {
            private AndroidCameraSession Session { get; }

            public CaptureSessionStateCallback(AndroidCameraSession session)
            {
                Session = session;
            }

            public override void OnConfigured(CameraCaptureSession session)
            {
                // Stored before signalling so OpenAsync returns with a usable session.
                Session.CaptureSession = session;
                Session.StateChangeEvent.Set();
            }

            public override void OnConfigureFailed(CameraCaptureSession session)
            {
                // Only the open wait is woken here.
                Session.CloseReason = "Camera configuration failed";
                Session.IsClosed = true;
                Session.StateChangeEvent.Set();
            }

            public override void OnReady(CameraCaptureSession session)
            {
                // Each call releases one waiting or future CaptureAsync.
                Session.CameraReadyEvent.Set();
            }
        }

        /// <summary>
        /// A capture result callback.
        /// </summary>
        class CaptureSessionCaptureCallback : CameraCaptureSession.CaptureCallback
        {
            private AndroidCameraSession Session { get; }
            public bool Success { get; private set; }

            public CaptureSessionCaptureCallback(AndroidCameraSession session)
            {
                Session = session;
            }

            public override void OnCaptureCompleted(
                CameraCaptureSession session,
                CaptureRequest request,
                TotalCaptureResult result)
            {
                // Set before signalling so the awaiting capture reads the outcome.
                Success = true;
                Session.StateChangeEvent.Set();
            }

            public override void OnCaptureFailed(
                CameraCaptureSession session,
                CaptureRequest request,
                CaptureFailure failure)
            {
                // Wakes the capture wait, which then throws "Capture error".
                Success = false;
                Session.StateChangeEvent.Set();
            }
        }

        /// <summary>
        /// Callback for image ready events.
        /// </summary>
        class ImageAvailableCallback : Java.Lang.Object, ImageReader.IOnImageAvailableListener
        {
            private AndroidCameraSession Session { get; }

            public ImageAvailableCallback(AndroidCameraSession session)
            {
                Session = session;
            }

            public void OnImageAvailable(ImageReader reader)
            {
                // Only signals; CaptureAsync acquires the image itself.
                Session.ImageReadyEvent.Set();
            }
        }
    }
}
