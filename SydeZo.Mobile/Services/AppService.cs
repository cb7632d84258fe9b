/*
 * Holds the app-wide camera identity, stored settings, permission flags and at most one whiteboard
 * session. The camera id and the JSON settings live in Preferences, and settings are repaired
 * against the current camera list when loaded. StartSessionAsync picks the camera, creates a
 * WhiteboardSession, installs it in _Session by compare-exchange, relays its state changes to this
 * service's OnStateChange and drops it once it has closed. Android pause and stop events are
 * passed to the current session.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SydeZo.Mobile.Camera;
using SydeZo.Shared.Clients.Api;
using static SydeZo.Shared.Clients.Api.Telemetry;
using SydeZo.Shared.State;

namespace SydeZo.Mobile.Services
{
    class AppService : IAppService
    {

        /// <summary>
        /// Set only while empty, in StartSessionAsync, and cleared only while it still holds the
        /// session that is closing.
        /// </summary>
        WhiteboardSession? _Session;

        public AppService()
        {
            // Generated on first run and reused afterwards, so every connect sends the same camera
            // id.
            var cidString = Preferences.Get("cid", null);
            if (cidString == null)
            {
                cidString = Guid.NewGuid().ToString();
                Preferences.Set("cid", cidString);
            }

            CameraId = Guid.Parse(cidString);
        }

        public Guid CameraId { get; }

        /// <summary>
        /// Compares major, minor and patch in order and stops at the first difference: for minimum
        /// 1.4.0 and app 1.3.9 the major parts tie, then 3 &lt; 4 gives false. Equal versions,
        /// versions without exactly three parts, and any failure such as a network error or a
        /// non-numeric part all pass; failures are sent to telemetry.
        /// </summary>
        public async Task<bool> CheckVersionAsync()
        {
            try
            {
                var apiClient = new SydeZoApiClient();
                var versionInfo = await apiClient.GetVersionInfoAsync();

                var minVersion = versionInfo.MinimumVersionString;
                var actualVersion = AppInfo.VersionString;

                var minParts = minVersion.Split('.');
                var actualParts = actualVersion.Split('.');
                if (minParts.Length == 3 && actualParts.Length == 3)
                {
                    for (var i = 0; i < 3; i++)
                    {
                        var minVal = int.Parse(minParts[i]);
                        var actualVal = int.Parse(actualParts[i]);
                        if (actualVal < minVal)
                        {
                            return false;
                        }

                        if (actualVal > minVal)
                        {
                            return true;
                        }
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                SendException(exc, false);
                return true;
            }
        }

        /// <summary>
        /// A saved index past the end of the current camera list, say 2 when there are two cameras,
        /// is replaced by the default camera but not saved back. Missing or unreadable settings
        /// give defaults with both switches off.
        /// </summary>
        public async Task<(AppSettings settings,IEnumerable<ICamera> cameras)> GetSettingsAndCamerasAsync()
        {
            var cameras = await CameraFactory.EnumerateCamerasAsync();

            try
            {
                var settingsString = Preferences.Get("settings", null);
                if (settingsString != null)
                {
                    var settings = JsonSerializer.Deserialize<AppSettings>(settingsString);
                    if (settings != null)
                    {
                        if (settings.CameraIndex >= cameras.Count())
                        {
                            settings.CameraIndex = GetDefaultCamera(cameras);
                        }

                        return (settings, cameras);
                    }
                }
            }
            catch (Exception exc)
            {
                SendException(exc, false);
                Console.WriteLine(exc);
            }

            return (new AppSettings
            {
                CameraIndex = GetDefaultCamera(cameras),
                DecreasedFrameRateEnabled = false,
                DisableMotionSensors = false,
            }, cameras);
        }

        /// <summary>
        /// Prefers rear cameras, takes the one with the largest Width * Height, and returns its
        /// position in the full list; when there is no rear camera, all cameras are considered. An
        /// empty list gives 0, which StartSessionAsync rejects as NoCamera.
        /// </summary>
        private static int GetDefaultCamera(IEnumerable<ICamera> cameras)
        {
            if (!cameras.Any())
            {
                return 0;
            }

            var cameraList = cameras.ToList();

            var camerasToConsider = cameras.Where(c => c.Direction == CameraDirection.Rear);
            if (!camerasToConsider.Any())
            {
                camerasToConsider = cameras;
            }

            // Do your best to grab a camera with a high pixel count.
            var desiredCamera = camerasToConsider.OrderByDescending(c => c.Width * c.Height).First();

            return cameraList.IndexOf(desiredCamera);
        }

        public void UpdateSettings(AppSettings settings)
        {
            var settingsString = JsonSerializer.Serialize(settings);
            Preferences.Set("settings", settingsString);
        }

        /// <summary>
        /// Only the camera permission is requested; the sensor flag is set whenever the camera
        /// permission is granted.
        /// </summary>
        public async Task<bool> RequestPermissionsAsync(Page page)
        {
            var cameraPermission = await RequestPermissionAsync<Permissions.Camera>(page, "Camera", "SydeZo uses the camera to capture images of whiteboards. To continue, enable the camera permission in Settings->SydeZo.", "SydeZo uses the camera to capture images of whiteboards. To continue, you must grant camera permissions to the app.");
            HasCameraPermission = cameraPermission;
            if (cameraPermission)
            {
                HasSensorsPermission = true;
            }

            return cameraPermission;
        }

        public bool HasCameraPermission { get; private set; }
        public bool HasSensorsPermission { get; private set; }

        /// <summary>
        /// An existing grant returns true with no prompt. On iOS a denied permission is not
        /// requested again: the user is pointed to Settings and false is returned. Otherwise the
        /// rationale is shown if the platform asks for it, and the system prompt decides the
        /// result.
        /// </summary>
        private static async Task<bool> RequestPermissionAsync<TPermission>(Page page, string title, string iosMessage, string androidMessage) where TPermission : Permissions.BasePermission, new()
        {
            var status = await Permissions.CheckStatusAsync<TPermission>();
            if (status == PermissionStatus.Granted)
            {
                return true;
            }

            if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
            {
                await page.DisplayAlert(title, iosMessage, "OK");
                return false;
            }

            if (Permissions.ShouldShowRationale<TPermission>())
            {
                await page.DisplayAlert(title, androidMessage, "OK");
            }

            status = await Permissions.RequestAsync<TPermission>();
            return status == PermissionStatus.Granted;
        }

        public IWhiteboardSession? Session
        {
            get => _Session;
        }

        public async Task<IWhiteboardSession> StartSessionAsync()
        {
            (var settings, var cameras) = await GetSettingsAndCamerasAsync();
            var camerasList = cameras.ToList();
            if (settings.CameraIndex >= camerasList.Count)
            {
                throw new WhiteboardException(WhiteboardExceptionCode.NoCamera, "No camera found");
            }

            var camera = camerasList[settings.CameraIndex];

            var session = await WhiteboardSession.CreateAsync(this, settings, camera);

            // When a session is already installed, the new one is not stored and SessionInProgress
            // is thrown.
            if (Interlocked.CompareExchange(ref _Session, session, null) != null)
            {
                throw new WhiteboardException(WhiteboardExceptionCode.SessionInProgress, "A whiteboard session is already in progress");
            }

            // Subscribed before resuming, so the first Active change already reaches this
            // service's listeners.
            session.OnStateChange += Session_OnStateChange;

            await session.ResumeAsync();

            // ResumeAsync returns once the camera is open or the worker has stopped; a failed open
            // leaves FatalError set, and it is rethrown here wrapped as GenericWrapper.
            var err = session.FatalError;
            if (err != null)
            {
                throw new WhiteboardException(WhiteboardExceptionCode.GenericWrapper, err.Message, err);
            }

            Send(new
            {
                Event = "MobileSessionStart",
                Camera = camera.DisplayName,
                Cameras = camerasList.Select(c=>c.DisplayName).ToList(),
                HasCameraPermission = HasCameraPermission,
                HasSensorsPermission = HasSensorsPermission,
            }, false);

            return session;
        }

        /// <summary>
        /// Clears _Session only when this session has finished closing, then unsubscribes; every
        /// change, including that final Closed, is still passed on.
        /// </summary>
        private void Session_OnStateChange(IWhiteboardSession parent, WhiteboardSessionState state, bool isTransitioning)
        {
            if (state == WhiteboardSessionState.Closed && !isTransitioning)
            {
                Interlocked.CompareExchange(ref _Session, null, (WhiteboardSession)parent);
                parent.OnStateChange -= Session_OnStateChange;
            }

            OnStateChange?.Invoke(parent, state, isTransitioning);
        }

        public event StateChangeHandler<IWhiteboardSession, WhiteboardSessionState>? OnStateChange;

        public void ConfigureLifecycleEvents(Microsoft.Maui.LifecycleEvents.ILifecycleBuilder events)
        {
            // Pausing the Android activity pauses an active session, and stopping it closes the
            // session; with no session, both do nothing.
            events.AddAndroid(android => android.OnPause(_ => Session?.TryPause()).OnStop(_ => Session?.TryStop()));
        }
    }
}
