using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SydeZo.Mobile.Camera;
using SydeZo.Shared.State;

namespace SydeZo.Mobile.Services
{
    /// <summary>
    /// The app's single service: settings, permissions, the version check and the current
    /// whiteboard session.
    /// </summary>
    public interface IAppService
    {
        Guid CameraId { get; }

        Task<bool> CheckVersionAsync();

        Task<(AppSettings settings, IEnumerable<ICamera> cameras)> GetSettingsAndCamerasAsync();

        void UpdateSettings(AppSettings settings);

        Task<bool> RequestPermissionsAsync(Page page);

        bool HasSensorsPermission { get; }

        /// <summary>
        /// The session in progress, or null once it has closed.
        /// </summary>
        IWhiteboardSession? Session { get; }

        Task<IWhiteboardSession> StartSessionAsync();

        event StateChangeHandler<IWhiteboardSession, WhiteboardSessionState>? OnStateChange;
    }
}
