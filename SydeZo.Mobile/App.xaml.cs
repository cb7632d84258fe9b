/*
 * Sets up the app's root navigation around the injected main page and tags telemetry with the
 * camera id from the app service. It routes unhandled AppDomain exceptions and unobserved task
 * exceptions into telemetry, then reports a "MobileStart" event describing the device, app build
 * and SIMD hardware support. All sends pass sendImmediately false.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using SydeZo.Mobile.Pages;
using SydeZo.Mobile.Services;
using SydeZo.Shared.Clients.Api;

namespace SydeZo.Mobile
{
    public partial class App : Application
    {
        public App(MainPage page, IAppService service)
        {
            InitializeComponent();

            // Wrapping the page in a NavigationPage lets other pages be pushed on top of it.
            MainPage = new NavigationPage(page);

            // Assigned before the exception handlers are attached and before the startup event, so
            // the camera id is already set when either of them sends.
            Telemetry.CommonProperties = new
            {
                CameraId = service.CameraId
            };

            // The handlers are attached before the startup event is sent, so failures from this
            // point on are reported.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            Telemetry.Send(new
            {
                EventName = "MobileStart",
                // device
                DeviceType = DeviceInfo.DeviceType,
                DeviceIdiom = DeviceInfo.Idiom.ToString(),
                DeviceManufacturer = DeviceInfo.Manufacturer,
                DeviceModel = DeviceInfo.Model,
                DeviceName = DeviceInfo.Name,
                DevicePlatform = DeviceInfo.Platform.ToString(),
                DeviceVersion = DeviceInfo.VersionString,
                // app
                AppBuildString = AppInfo.BuildString,
                AppVersionString = AppInfo.VersionString,
                // hardware acceleration flags
                VectorisationHardwareAccelerated = Vector64.IsHardwareAccelerated,
                Vector128HardwareAccelerated = Vector128.IsHardwareAccelerated,
                Vector256HardwareAccelerated = Vector256.IsHardwareAccelerated,
                AdvSimdSupported = AdvSimd.IsSupported,
                Avx2Supported = Avx2.IsSupported
            },
            sendImmediately: false);
        }

        /// <summary>
        /// Reports faulted tasks whose exception was never observed; the exception is not marked as
        /// observed here.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Telemetry.SendException(e.Exception, sendImmediately: false);
        }

        private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and need not be an Exception; such values are not
            // reported.
            if (e.ExceptionObject is Exception ex)
            {
                Telemetry.SendException(ex, sendImmediately: false);
            }
        }
    }
}
