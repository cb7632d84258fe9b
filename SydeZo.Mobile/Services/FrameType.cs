namespace SydeZo.Mobile.Services
{
    /// <summary>
    /// Still frames are uploaded as "h" in high quality; active (preview) frames as "l" in low.
    /// </summary>
    enum FrameType
    {
        Still,
        Active,
    }
}
