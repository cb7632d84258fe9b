/*
 * User settings stored as JSON: the camera index and two capture switches.
 */
namespace SydeZo.Mobile.Services
{
    public class AppSettings
    {
        public int CameraIndex { get; set; }
        public bool DecreasedFrameRateEnabled { get; set; }
        public bool DisableMotionSensors { get; set; }
    }
}
