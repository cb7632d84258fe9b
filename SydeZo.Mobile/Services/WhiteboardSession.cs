/*
 * Streams camera frames to a relay bucket while tracking how many viewers are watching.
 * CreateAsync registers the camera with the API, then the session builds a relay client and a
 * state machine that starts Paused. Entering Active launches one worker that opens the camera and
 * runs two frame loops, high-quality stills and low-quality frames; these share a lock for
 * captures and upload JPEGs under the keys h and l. Pausing or closing cancels the worker and
 * waits on WorkerThreadsStopped. A $status subscription updates ViewerCount, which sets the
 * pacing, and any worker or status failure stores FatalError and closes the session.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Nito.AsyncEx;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SydeZo.Mobile.Camera;
using SydeZo.Shared.Clients.Api;
using static SydeZo.Shared.Clients.Api.Telemetry;
using SydeZo.Shared.Clients.Relay;
using SydeZo.Shared.Models;
using SydeZo.Shared.Serialization;
using SydeZo.Shared.State;
using SydeZo.Shared.Clients.Api.Models;
using SydeZo.Shared.Clients.Relay.Models;

namespace SydeZo.Mobile.Services
{
    class WhiteboardSession : IWhiteboardSession
    {
        private readonly AppService _Parent;
        private readonly AppSettings Settings;
        private readonly CameraConnectResult ConnectionDetails;
        private readonly RelayClient RelayClient;

        /// <summary>
        /// Created by each worker run and cancelled by the pause and close transitions; it is null
        /// when no worker is running.
        /// </summary>
        private CancellationTokenSource? StopWorkerThreads;

        private readonly StateMachine<IWhiteboardSession, WhiteboardSessionState> StateMachine;

        /// <summary>
        /// Set while ViewerCount is above zero; idle frame waits listen to it so that a new viewer
        /// cuts a long idle wait short.
        /// </summary>
        private readonly AsyncManualResetEvent ViewersActive;

        /// <summary>
        /// Registers the persistent CameraId with the API before building the session; a failure
        /// there propagates to StartSessionAsync.
        /// </summary>
        public static async Task<WhiteboardSession> CreateAsync(AppService parent, AppSettings settings, ICamera camera)
        {
            var api = new SydeZoApiClient();
            var connectResult = await api.CameraConnectAnonymousAsync(parent.CameraId);
            return new WhiteboardSession(parent, settings, camera, connectResult);
        }

        /// <summary>
        /// Keeps the two frame loops from capturing at the same time; with
        /// DecreasedFrameRateEnabled it is also held through export and upload.
        /// </summary>
        private readonly SemaphoreSlim ConcurrentLock = new SemaphoreSlim(1);
        /// <summary>
        /// Set once the camera is open; TransitionActiveAsync waits on it.
        /// </summary>
        private readonly AsyncManualResetEvent WorkerThreadsRunning = new AsyncManualResetEvent(false);
        /// <summary>
        /// Starts set because no worker is running yet, so pausing or closing a session that never
        /// became Active returns at once.
        /// </summary>
        private readonly AsyncManualResetEvent WorkerThreadsStopped = new AsyncManualResetEvent(true);

        /// <summary>
        /// Last orientation reading, written by the sensor callback and copied into each frame's
        /// headers; it stays at Identity when the sensor is not used.
        /// </summary>
        private Quaternion LatestOrientationSample = Quaternion.Identity;

        private WhiteboardSession(AppService parent, AppSettings settings, ICamera camera, CameraConnectResult connectionDetails)
        {
            _Parent = parent;
            Settings = settings;
            Camera = camera;
            ConnectionDetails = connectionDetails;

            var relay = connectionDetails.Relay;

            RelayClient = new RelayClient(new Uri(relay.BaseUri), relay.Bearer);
            // Closed can be entered from every state, including Closed itself and while another
            // transition runs; in this table Closed leads only back to Closed.
            StateMachine = new StateMachine<IWhiteboardSession, WhiteboardSessionState>(this, WhiteboardSessionState.Paused, new[]
            {
                new StateTransition<WhiteboardSessionState>(WhiteboardSessionState.Paused, WhiteboardSessionState.Active, TransitionActiveAsync),
                new StateTransition<WhiteboardSessionState>(WhiteboardSessionState.Active, WhiteboardSessionState.Paused, TransitionPausedAsync),
                new StateTransition<WhiteboardSessionState>(WhiteboardSessionState.Paused, WhiteboardSessionState.Closed, TransitionClosedAsync, allowStartingFromTransition: true),
                new StateTransition<WhiteboardSessionState>(WhiteboardSessionState.Active, WhiteboardSessionState.Closed, TransitionClosedAsync, allowStartingFromTransition: true),
                new StateTransition<WhiteboardSessionState>(WhiteboardSessionState.Closed, WhiteboardSessionState.Closed, TransitionClosedAsync, allowStartingFromTransition: true),
            });


            ViewersActive = new AsyncManualResetEvent();
            // Keeps ViewersActive in step with each reported viewer count.
            OnViewerCountChange += WhiteboardSession_OnViewerCountChange;
            ViewerCount = 0;

            // Setup event listeners before attempting to connect.
            RelayClient.SubscribeObject(connectionDetails.Relay.Bucket, "$status", Status_Changed);
        }

        public IAppService Parent => _Parent;

        public ICamera Camera { get; private set; }


        public event IWhiteboardSession.FrameHandler? OnFrame;

        public event StateChangeHandler<IWhiteboardSession, WhiteboardSessionState> OnStateChange
        {
            add => StateMachine.OnStateChange += value;
            remove => StateMachine.OnStateChange -= value;
        }


        public WhiteboardSessionState State => StateMachine.State;

        public bool IsStateTransitioning => StateMachine.IsTransitioning;

        public ViewerConnectInfo Viewer => ConnectionDetails.Viewer;

        public int ViewerCount { get; private set; }

        public event IWhiteboardSession.ViewerCountChangeHandler? OnViewerCountChange;

        private void WhiteboardSession_OnViewerCountChange(IWhiteboardSession session, int viewerCount)
        {
            if(viewerCount == 0)
            {
                ViewersActive.Reset();
            }
            else
            {
                ViewersActive.Set();
            }
        }

        public Exception? FatalError { get; private set; }


        public Task PauseAsync()
        {
            return StateMachine.SetStateAsync(WhiteboardSessionState.Paused);
        }

        public Task ResumeAsync()
        {
            return StateMachine.SetStateAsync(WhiteboardSessionState.Active);
        }

        public Task StopAsync()
        {
            return StateMachine.SetStateAsync(WhiteboardSessionState.Closed);
        }

        /// <summary>
        /// Asks for Paused only from a settled Active state; otherwise the callback returns the
        /// current state unchanged. Unlike PauseAsync, it returns a bool rather than a Task.
        /// </summary>
        public bool TryPause()
        {
            return StateMachine.SetState((prev, isTransitioning) =>
            {
                if (prev != WhiteboardSessionState.Active || isTransitioning)
                {
                    return prev;
                }

                return WhiteboardSessionState.Paused;
            });
        }

        /// <summary>
        /// Mirror of TryPause: only a settled Paused state moves to Active.
        /// </summary>
        public bool TryResume()
        {
            return StateMachine.SetState((prev, isTransitioning) =>
            {
                if (prev != WhiteboardSessionState.Paused || isTransitioning)
                {
                    return prev;
                }

                return WhiteboardSessionState.Active;
            });
        }

        /// <summary>
        /// Asks for Closed from any state, even mid-transition, which the Closed transitions allow.
        /// </summary>
        public bool TryStop()
        {
            return StateMachine.SetState((_, _) => WhiteboardSessionState.Closed);
        }


        /// <summary>
        /// Waits with CancellationToken.None, so the transition completes only after the worker has
        /// fully stopped and released the camera.
        /// </summary>
        private async Task TransitionPausedAsync(CancellationToken cancellationToken)
        {
            // Cleanly stop all worker threads.
            StopWorkerThreads?.Cancel();

            // Wait for all worker threads to finish.
            await WorkerThreadsStopped.WaitAsync(CancellationToken.None);
        }

        /// <summary>
        /// Fire-and-forget; the wait returns once the camera is open, or once the worker has stopped
        /// when opening fails.
        /// </summary>
        private async Task TransitionActiveAsync(CancellationToken cancellationToken)
        {
            // Start all worker threads.
            WorkerThreadsStopped.Reset();
            // The worker runs on the thread pool and catches its own exceptions, recording them in
            // FatalError.
            _ = Task.Run(WorkerThreadAsync);

            // Wait until all worker threads have been setup, or have stopped on a failure.
            await Task.WhenAny(WorkerThreadsRunning.WaitAsync(CancellationToken.None), WorkerThreadsStopped.WaitAsync(CancellationToken.None));
        }

        /// <summary>
        /// Relay subscriptions are cancelled first, so $status updates stop reaching this session
        /// while the worker shuts down.
        /// </summary>
        private async Task TransitionClosedAsync(CancellationToken cancellationToken)
        {
            // Cancel all Relay subscriptions.
            RelayClient.CancelAllSubscriptions();

            // Begin canceling all worker threads.
            StopWorkerThreads?.Cancel();

            // Wait for all worker threads to finish.
            await WorkerThreadsStopped.WaitAsync(CancellationToken.None);
        }

        /// <summary>
        /// Each run creates its own cancellation source, keeps the screen on, starts the
        /// orientation sensor if allowed, opens the camera and runs both frame loops until they
        /// end; the finally block undoes all of this whether the run was cancelled or failed.
        /// </summary>
        private async Task WorkerThreadAsync()
        {
            IOrientationSensor? orientation = null;

            try
            {
                StopWorkerThreads = new CancellationTokenSource();
                WorkerThreadsStopped.Reset();
                KeepScreenOn(true);

                // The sensor starts only when it is supported, permitted and not disabled in
                // settings; otherwise frames carry the last sample, which is Identity at first.
                if (OrientationSensor.IsSupported && Parent.HasSensorsPermission && !Settings.DisableMotionSensors)
                {
                    orientation = OrientationSensor.Default;
                    orientation.ReadingChanged += OrientationSensor_ReadingChanged;
                    orientation.Start(SensorSpeed.Game);
                }

                // Disposed once both workers have stopped, so a pause or close releases the camera.
                using var session = await Camera.OpenAsync();

                // Releases TransitionActiveAsync only after the camera has opened.
                WorkerThreadsRunning.Set();

                var stillTask = FrameSendWorkerAsync(FrameType.Still, session, StopWorkerThreads.Token);
                var activeTask = FrameSendWorkerAsync(FrameType.Active, session, StopWorkerThreads.Token);

                await Task.WhenAll(stillTask, activeTask);
            }
            catch (Exception exc)
            {
                // A failure here, such as the camera not opening, closes the session, which the
                // Closed transitions accept even while Active is still being entered. FatalError
                // is set before the finally block signals WorkerThreadsStopped, so a ResumeAsync
                // waiting on that signal can read it.
                StateMachine.SetState(WhiteboardSessionState.Closed);
                FatalError = exc;
            }
            finally
            {
                // Clearing the running flag, waking any transition waiting for the stop, and
                // dropping the token source let a later Active transition start a fresh worker.
                WorkerThreadsRunning.Reset();
                WorkerThreadsStopped.Set();
                StopWorkerThreads = null;
                // The sensor is shared, so each run removes the handler it added.
                if (orientation != null) orientation.ReadingChanged -= OrientationSensor_ReadingChanged;
                orientation?.Stop();
                KeepScreenOn(false);
            }
        }

        /// <summary>
        /// Repeats capture, JPEG export, OnFrame and upload for one frame type until cancelled.
        /// Normally only the capture runs under ConcurrentLock, so the two loops never capture at
        /// once; with DecreasedFrameRateEnabled the lock is kept until the upload finishes, so only
        /// one frame is in flight.
        /// </summary>
        private async Task FrameSendWorkerAsync(FrameType type, ICameraSession session, CancellationToken cancellationToken)
        {
            var quality = type == FrameType.Still ? CaptureQuality.High : CaptureQuality.Low;
            var key = type == FrameType.Still ? "h" : "l";

            var timer = Stopwatch.StartNew();

            var lockNeedsRelease = false;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var start = timer.ElapsedMilliseconds;

                    await ConcurrentLock.WaitAsync(cancellationToken);
                    lockNeedsRelease = true;

                    var headers = ImmutableDictionary.CreateBuilder<string, string>();
                    // Timestamp and orientation are taken before capture, and orientation is sent
                    // with five decimals.
                    headers.Add("Ticks", DateTime.UtcNow.Ticks.ToString());
                    headers.Add("OrientationX", LatestOrientationSample.X.ToString("F5"));
                    headers.Add("OrientationY", LatestOrientationSample.Y.ToString("F5"));
                    headers.Add("OrientationZ", LatestOrientationSample.Z.ToString("F5"));
                    headers.Add("OrientationW", LatestOrientationSample.W.ToString("F5"));


                    var frame = await session.CaptureAsync(new CaptureSettings(quality));
                    if (!Settings.DecreasedFrameRateEnabled)
                    {
                        ConcurrentLock.Release();
                        lockNeedsRelease = false;
                    }

                    // Checked after capture and again after export, so a pause or close does not
                    // publish or upload a frame that was already taken.
                    cancellationToken.ThrowIfCancellationRequested();

                    var jpeg = await frame.ExportJpegAsync();
                    OnFrame?.Invoke(this, jpeg);

                    cancellationToken.ThrowIfCancellationRequested();

                    var sendTask = RelayClient.PutObjectAsync(ConnectionDetails.Relay.Bucket, key, jpeg, "image/jpeg", headers.ToImmutable());

                    // Lock still held: wait for the upload, free the lock, then wait out the rest
                    // of the interval.
                    if (lockNeedsRelease)
                    {
                        await sendTask;
                        ConcurrentLock.Release();
                        lockNeedsRelease = false;

                        await DelayRemainingTimeAsync(start, timer, type, cancellationToken);
                    }
                    else
                    {
                        // Lock already free: the upload and the interval wait run together, so a
                        // slow upload delays the next round only if it outlasts the interval.
                        var delayTask = DelayRemainingTimeAsync(start, timer, type, cancellationToken);

                        await Task.WhenAll(sendTask, delayTask);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal stop from pause or close and is not treated as an
                // error.
                return;
            }
            catch (Exception exc)
            {
                // A failed capture, export or upload closes the session, which also stops the other
                // worker.
                FatalError = exc;
                StateMachine.SetState(WhiteboardSessionState.Closed);
            }
            finally
            {
                // Releases the lock if cancellation or a failure struck while it was held, so the
                // other loop is not left blocked.
                if (lockNeedsRelease)
                {
                    ConcurrentLock.Release();
                }
            }
        }

        /// <summary>
        /// Waits whatever is left of the frame interval, measured from the start of the round. With
        /// viewers, a low-quality round that took 300 ms waits 1000 - 300 = 700 ms; a round longer
        /// than its interval does not wait.
        /// </summary>
        private async Task DelayRemainingTimeAsync(long start, Stopwatch timer, FrameType type, CancellationToken cancellationToken)
        {
            var viewersExist = ViewerCount > 0;
            var frameInterval = viewersExist ? type switch
            {
                FrameType.Still => AppConfig.HFrameIntervalActive,
                FrameType.Active => AppConfig.LFrameIntervalActive,
                _ => throw new NotSupportedException(),
            } : type switch
            {
                FrameType.Still => AppConfig.HFrameIntervalIdle,
                FrameType.Active => AppConfig.LFrameIntervalIdle,
                _ => throw new NotSupportedException(),
            };

            var elapsed = (int)(timer.ElapsedMilliseconds - start);
            var delayMs = frameInterval - elapsed;
            if (delayMs > 0 && !cancellationToken.IsCancellationRequested)
            {
                var delayTask = Task.Delay(delayMs, cancellationToken);
                if (viewersExist)
                {
                    await delayTask;
                }
                else
                {
                    // Without viewers, the long idle wait also ends as soon as ViewersActive is
                    // set, so the next frame follows a new viewer without the full idle delay.
                    await Task.WhenAny(delayTask, ViewersActive.WaitAsync(cancellationToken));
                }
            }
        }

        /// <summary>
        /// Posted to the main thread without waiting for it to run.
        /// </summary>
        private static void KeepScreenOn(bool value)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DeviceDisplay.Current.KeepScreenOn = value;
            });
        }

        private void OrientationSensor_ReadingChanged(object? sender, OrientationSensorChangedEventArgs e)
        {
            // Read by the frame loops without a lock.
            LatestOrientationSample = e.Reading.Orientation;
        }

        private void Status_Changed(GetResult<ReadOnlyMemory<byte>>? obj)
        {
            try
            {
                // A null result closes the session.
                if (obj == null)
                {
                    _ = StopAsync();
                    return;
                }

                var bucketStatus = JsonSerializer.Deserialize<BucketStatus>(obj.Value.Span, SerializerOptions.Default);
                if (bucketStatus == null) throw new InvalidOperationException("Failed to deserialize $status");

                // A viewer counts only if its id starts with viewer: and it was active within a
                // minute of the status's own LastUpdate, so the device clock plays no part; one
                // last seen 90 seconds before LastUpdate is left out.
                var oneMinuteAgo = bucketStatus.LastUpdate.AddMinutes(-1);

                var viewerCount = bucketStatus.Clients.Where(c => c.Id != null && c.Id.StartsWith("viewer:") && c.LastActivity >= oneMinuteAgo).Count();
                // Only an actual change updates ViewerCount, raises OnViewerCountChange and flips
                // ViewersActive.
                if (ViewerCount != viewerCount)
                {
                    ViewerCount = viewerCount;
                    OnViewerCountChange?.Invoke(this, viewerCount);

                    if(viewerCount > 0)
                    {
                        ViewersActive.Set();
                    }
                    else
                    {
                        ViewersActive.Reset();
                    }
                }
            }
            catch (Exception exc)
            {
                // Any bad status stores the error, closes the session without awaiting, and
                // reports to telemetry.
                FatalError = exc;
                _ = StopAsync();
                SendException(exc, false);
            }
        }
    }
}
