/*
 * Asks the Android camera service for every camera id and reads each camera's lens facing and JPEG
 * output sizes. Each camera is wrapped in an AndroidCamera, which keeps the CameraManager so it
 * can be opened later through AndroidCameraSession. The enumeration runs synchronously, and the
 * returned Task has already completed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Media;

namespace SydeZo.Mobile.Camera
{
    /// <summary>
    /// Finds the cameras of an Android device.
    /// </summary>
    public static class CameraFactory
    {
        /// <summary>
        /// Lists the device's cameras, each with its facing and its largest JPEG size.
        /// </summary>
        public static Task<IEnumerable<ICamera>> EnumerateCamerasAsync()
        {
            CameraManager manager = (CameraManager)Android.App.Application.Context.GetSystemService(Context.CameraService);
            List<ICamera> cameras = new();
            foreach (string id in manager.GetCameraIdList())
            {
                CameraCharacteristics characteristics = manager.GetCameraCharacteristics(id);
                // Only a lens that reports Front counts as Front. Every other facing value, such
                // as an external lens, is listed as Rear.
                CameraDirection direction = (int)characteristics.Get(CameraCharacteristics.LensFacing) == (int)LensFacing.Front
                    ? CameraDirection.Front
                    : CameraDirection.Rear;
                StreamConfigurationMap map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                // Sizes are ranked by pixel count, multiplied as long. For example, 4032x3024
                // (12,192,768 pixels) beats 4000x3000 (12,000,000). First throws if a camera lists
                // no JPEG size.
                Android.Util.Size largest = map.GetOutputSizes((int)ImageFormatType.Jpeg)
                    .OrderByDescending(size => (long)size.Width * size.Height)
                    .First();
                // The display name uses the enum's name, giving for example "Front camera 1". The
                // shutter-sound flag is the same device-wide value for every camera.
                cameras.Add(new AndroidCamera(manager, id, $"{direction} camera {id}", direction, largest.Width, largest.Height,
                    MediaActionSound.MustPlayShutterSound()));
            }
            return Task.FromResult<IEnumerable<ICamera>>(cameras);
        }

        /// <summary>
        /// A camera that opens as an AndroidCameraSession.
        /// </summary>
        class AndroidCamera : ICamera
        {
            /// <summary>
            /// Kept so that OpenAsync can hand the manager to the session, which opens the device
            /// by Id.
            /// </summary>
            private CameraManager Manager { get; }

            public AndroidCamera(CameraManager manager, string id, string displayName, CameraDirection direction, int width, int height,
                bool producesCaptureSound)
            {
                Manager = manager;
                Id = id;
                DisplayName = displayName;
                Direction = direction;
                Width = width;
                Height = height;
                ProducesCaptureSound = producesCaptureSound;
            }

            public string Id { get; }
            public string DisplayName { get; }
            public CameraDirection Direction { get; }
            public int Width { get; }
            public int Height { get; }
            public bool ProducesCaptureSound { get; }

            public async Task<ICameraSession> OpenAsync()
            {
                // The camera itself holds no session, so each call creates a new session from the
                // manager and this camera.
                return await AndroidCameraSession.CreateAsync(Manager, this);
            }
        }
    }
}
