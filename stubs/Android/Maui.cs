// Stand-in for MAUI's Android layer: MauiApplication, MauiAppCompatActivity, the Android lifecycle
// events, and the platform services that MAUI's portable build throws without. When the
// application is created it puts these services in through MAUI's own hooks: Preferences kept in
// a file under SYDEZO_DATA_DIR, AppInfo from the app assembly, DeviceInfo, Connectivity (Wi-Fi,
// or cellular when SYDEZO_CELLULAR is "1"), DeviceDisplay, an orientation sensor, and one main
// thread that MainThread and MAUI's dispatcher both use.
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        public IServiceProvider Services { get; protected set; } = null!;

        public IApplication Application { get; protected set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            PlatformServices.Install(GetType().Assembly);
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        /// <summary>
        /// The window that the application made for this activity.
        /// </summary>
        public IWindow? MauiWindow { get; private set; }

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            IPlatformApplication app = IPlatformApplication.Current!;
            MauiWindow = app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Only pause and stop reach the lifecycle service from this activity; MAUI's Android
            // activity raises its other lifecycle events too.
            Invoke<AndroidLifecycle.OnPause>(nameof(AndroidLifecycle.OnPause), del => del(this));
        }

        protected override void OnStop()
        {
            base.OnStop();
            Invoke<AndroidLifecycle.OnStop>(nameof(AndroidLifecycle.OnStop), del => del(this));
        }

        private static void Invoke<TDelegate>(string eventName, Action<TDelegate> action) where TDelegate : Delegate
            => IPlatformApplication.Current?.Services.GetService<ILifecycleEventService>()?.InvokeEvents(eventName, action);
    }

    /// <summary>
    /// The services that MAUI's Android build would give, put in through MAUI's internal setters.
    /// </summary>
    internal static class PlatformServices
    {
        public static void Install(Assembly appAssembly)
        {
            Looper main = Looper.MainLooper;
            var dispatcher = new LooperDispatcher(main);
            DispatcherProvider.SetCurrent(new LooperDispatcherProvider(dispatcher));
            Hook(typeof(MainThread), "SetCustomImplementation",
                (Func<bool>)(() => main.IsCurrentThread), (Action<Action>)(action => main.Post(action)));
            Hook(typeof(Preferences), "SetDefault", new FilePreferences());
            Hook(typeof(AppInfo), "SetCurrent", new StandInAppInfo(appAssembly));
            Hook(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
            Hook(typeof(Connectivity), "SetCurrent", new StandInConnectivity());
            Hook(typeof(DeviceDisplay), "SetCurrent", new StandInDeviceDisplay());
            Hook(typeof(OrientationSensor), "SetDefault", new StandInOrientationSensor());
        }

        private static void Hook(Type type, string setter, params object[] arguments)
            => type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);
    }

    internal class LooperDispatcherProvider(IDispatcher dispatcher) : IDispatcherProvider
    {
        /// <summary>
        /// Gives the main-thread dispatcher on every thread, where MAUI's Android provider gives
        /// null on a thread that has no looper.
        /// </summary>
        public IDispatcher? GetForCurrentThread() => dispatcher;
    }

    internal class LooperDispatcher(Looper looper) : IDispatcher
    {
        public bool IsDispatchRequired => !looper.IsCurrentThread;

        public bool Dispatch(Action action) => looper.Post(action);

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => looper.Post(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new LooperTimer(this);
    }

    internal class LooperTimer(LooperDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? Timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => Timer != null;

        public event EventHandler? Tick;

        public void Start()
            => Timer ??= new Timer(_ => dispatcher.Dispatch(() => {
                if (!IsRepeating) {
                    Stop();
                }
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            Timer?.Dispose();
            Timer = null;
        }
    }

    internal class FilePreferences : IPreferences
    {
        private static string Folder => Environment.GetEnvironmentVariable("SYDEZO_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydeZo");

        private static string FileOf(string? sharedName) => Path.Combine(Folder, $"{sharedName ?? "preferences"}.json");

        private static Dictionary<string, JsonElement> Load(string? sharedName)
            => File.Exists(FileOf(sharedName))
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FileOf(sharedName)))!
                : new();

        private static void Save(string? sharedName, Dictionary<string, JsonElement> values)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileOf(sharedName), JsonSerializer.Serialize(values));
        }

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (this) {
                return Load(sharedName).ContainsKey(key);
            }
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (this) {
                var values = Load(sharedName);
                values.Remove(key);
                Save(sharedName, values);
            }
        }

        public void Clear(string? sharedName = null)
        {
            lock (this) {
                Save(sharedName, new());
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (this) {
                var values = Load(sharedName);
                values[key] = JsonSerializer.SerializeToElement(value);
                Save(sharedName, values);
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (this) {
                return Load(sharedName).TryGetValue(key, out JsonElement value) ? value.Deserialize<T>()! : defaultValue;
            }
        }
    }

    internal class StandInAppInfo(Assembly app) : IAppInfo
    {
        public string PackageName => app.GetName().Name!;
        public string Name => app.GetName().Name!;
        public Version Version => app.GetName().Version!;
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Revision.ToString();
        /// <summary>
        /// Always light, where MAUI follows the system's dark mode setting.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        /// <summary>
        /// Does nothing here; on Android it opens the app's page in the system settings.
        /// </summary>
        public void ShowSettingsUI() { }
    }

    internal class StandInDeviceInfo : IDeviceInfo
    {
        public string Model => "Phone stand-in";
        public string Manufacturer => "SydeZo";
        public string Name => Environment.MachineName;
        public string VersionString => Version.ToString();
        /// <summary>
        /// The host machine's OS version, not an Android version.
        /// </summary>
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    internal class StandInConnectivity : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles
            => new[] { Environment.GetEnvironmentVariable("SYDEZO_CELLULAR") == "1" ? ConnectionProfile.Cellular : ConnectionProfile.WiFi };

        public NetworkAccess NetworkAccess => NetworkAccess.Internet;

        /// <summary>
        /// Handlers are dropped, so connectivity changes never reach the app, and NetworkAccess
        /// above always reports Internet.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    internal class StandInDeviceDisplay : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }

        /// <summary>
        /// Fixed at 1080 by 2340 pixels, density 3, portrait, where MAUI reads the real screen; it
        /// never changes, MainDisplayInfoChanged never fires, and KeepScreenOn is only stored.
        /// </summary>
        public DisplayInfo MainDisplayInfo => new(1080, 2340, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0);

        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    /// <summary>
    /// A phone held upright and still: while started, it reads the same orientation again and again.
    /// </summary>
    internal class StandInOrientationSensor : IOrientationSensor
    {
        private static readonly Quaternion Upright = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2);
        private Timer? Readings;

        public bool IsSupported => true;
        public bool IsMonitoring => Readings != null;

        public event EventHandler<OrientationSensorChangedEventArgs>? ReadingChanged;

        /// <summary>
        /// The sensor speed is ignored: a reading comes at once and then every 20 ms, whatever
        /// speed is asked.
        /// </summary>
        public void Start(SensorSpeed sensorSpeed)
            => Readings = new Timer(_ => ReadingChanged?.Invoke(this, new(new(Upright.X, Upright.Y, Upright.Z, Upright.W))), null, 0, 20);

        public void Stop()
        {
            Readings?.Dispose();
            Readings = null;
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public interface IAndroidLifecycleBuilder : ILifecycleBuilder { }

    public static class AndroidLifecycle
    {
        public delegate void OnPause(Android.App.Activity activity);
        public delegate void OnStop(Android.App.Activity activity);
    }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configure)
        {
            configure(new AndroidLifecycleBuilder(builder));
            return builder;
        }

        public static IAndroidLifecycleBuilder OnPause(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnPause del)
            => lifecycle.On(nameof(AndroidLifecycle.OnPause), del);

        public static IAndroidLifecycleBuilder OnStop(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnStop del)
            => lifecycle.On(nameof(AndroidLifecycle.OnStop), del);

        private static IAndroidLifecycleBuilder On<TDelegate>(this IAndroidLifecycleBuilder lifecycle, string eventName, TDelegate del)
            where TDelegate : Delegate
        {
            lifecycle.AddEvent(eventName, del);
            return lifecycle;
        }

        private class AndroidLifecycleBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate
                => builder.AddEvent(eventName, action);
        }
    }
}
