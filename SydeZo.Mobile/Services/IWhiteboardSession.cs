using System;
using System.Threading.Tasks;
using SydeZo.Mobile.Camera;
using SydeZo.Shared.Clients.Api.Models;
using SydeZo.Shared.State;

namespace SydeZo.Mobile.Services
{
    /// <summary>
    /// One whiteboard shared through the relay, which can be paused, resumed and closed.
    /// </summary>
    public interface IWhiteboardSession
    {
        delegate void FrameHandler(IWhiteboardSession session, ReadOnlyMemory<byte> frame);

        delegate void ViewerCountChangeHandler(IWhiteboardSession session, int viewerCount);

        ICamera Camera { get; }

        /// <summary>
        /// Raised with each JPEG captured, before it is uploaded.
        /// </summary>
        event FrameHandler? OnFrame;

        event StateChangeHandler<IWhiteboardSession, WhiteboardSessionState> OnStateChange;

        WhiteboardSessionState State { get; }

        bool IsStateTransitioning { get; }

        ViewerConnectInfo Viewer { get; }

        int ViewerCount { get; }

        event ViewerCountChangeHandler? OnViewerCountChange;

        /// <summary>
        /// The error that stopped the session, if any.
        /// </summary>
        Exception? FatalError { get; }

        Task PauseAsync();

        Task ResumeAsync();

        Task StopAsync();

        bool TryPause();

        bool TryStop();
    }
}
