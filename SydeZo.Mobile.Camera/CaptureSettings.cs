namespace SydeZo.Mobile.Camera
{
    /// <summary>
    /// High keeps the frame as captured; Low makes it smaller, for previews.
    /// </summary>
    public enum CaptureQuality
    {
        High,
        Low,
    }

    public class CaptureSettings
    {
        public CaptureSettings(CaptureQuality quality)
        {
            Quality = quality;
        }

        public CaptureQuality Quality { get; }
    }
}
