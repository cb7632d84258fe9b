using System;
using System.Threading.Tasks;

namespace SydeZo.Mobile.Camera
{
    /// <summary>
    /// An open camera, ready to capture.
    /// </summary>
    public interface ICameraSession : IDisposable
    {
        Task<ICameraFrame> CaptureAsync(CaptureSettings settings);
    }

    /// <summary>
    /// One captured frame.
    /// </summary>
    public interface ICameraFrame
    {
        Task<ReadOnlyMemory<byte>> ExportJpegAsync();
    }
}
