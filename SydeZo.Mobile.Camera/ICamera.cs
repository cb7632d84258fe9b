using System.Threading.Tasks;

namespace SydeZo.Mobile.Camera
{
    /// <summary>
    /// Which way a camera faces.
    /// </summary>
    public enum CameraDirection
    {
        Rear,
        Front,
    }

    /// <summary>
    /// A camera of the device.
    /// </summary>
    public interface ICamera
    {
        string Id { get; }
        string DisplayName { get; }
        CameraDirection Direction { get; }

        /// <summary>
        /// The largest JPEG size the camera captures.
        /// </summary>
        int Width { get; }
        int Height { get; }

        /// <summary>
        /// True when the device plays a shutter sound on every capture, which the app can't mute.
        /// </summary>
        bool ProducesCaptureSound { get; }

        Task<ICameraSession> OpenAsync();
    }
}
