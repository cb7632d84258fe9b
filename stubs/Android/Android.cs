// Stand-in for the parts of Mono.Android that the app and camera call, which can't be had here
// without the Android workload: the application and activity bases, handler threads and loopers,
// and the few Java types that the camera code touches.
using System.Collections.Concurrent;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() => GC.SuppressFinalize(this);
    }
}

namespace Java.Nio
{
    public class ByteBuffer : Java.Lang.Object
    {
        private readonly byte[] Data;
        private int Position;

        private ByteBuffer(byte[] data) => Data = data;

        public static ByteBuffer Wrap(byte[] data) => new(data);

        public int Remaining() => Data.Length - Position;

        public ByteBuffer Get(byte[] destination)
        {
            // No remaining-bytes check: Java throws BufferUnderflowException, whereas here
            // Array.Copy throws ArgumentException.
            Array.Copy(Data, Position, destination, 0, destination.Length);
            Position += destination.Length;
            return this;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Does nothing in this stub, whereas the Android runtime updates the resource id values.
        /// </summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string CameraService = "camera";

        public virtual object? GetSystemService(string name)
            => name == CameraService ? new Android.Hardware.Camera2.CameraManager() : null;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800,
        Density = 0x1000
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Android.Content.Context
    {
        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) => Context = this;

        public static Android.Content.Context Context { get; private set; } = new();

        public virtual void OnCreate() { }
    }

    public class Activity : Android.Content.Context
    {
        protected virtual void OnCreate(Android.OS.Bundle? savedInstanceState) { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }

        // How the system drives an activity through its lifecycle.
        public void PerformCreate(Android.OS.Bundle? savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    /// <summary>
    /// A message queue served by one thread.
    /// </summary>
    public class Looper
    {
        private readonly BlockingCollection<Action> Queue = new();
        /// <summary>
        /// Unlike Android, where the main looper serves the app's own UI thread, here it is a
        /// background thread named main, started on first use.
        /// </summary>
        private static readonly Lazy<Looper> Main = new(() => HandlerThread.StartNew("main"));

        internal Looper(Thread thread) => Thread = thread;

        public Thread Thread { get; }

        /// <summary>
        /// The application's main thread, on which the UI runs.
        /// </summary>
        public static Looper MainLooper => Main.Value;

        public bool IsCurrentThread => Thread == System.Threading.Thread.CurrentThread;

        /// <summary>
        /// False once the looper has quit, as on Android.
        /// </summary>
        internal bool Post(Action action)
        {
            try {
                return Queue.TryAdd(action);
            }
            catch (InvalidOperationException) {
                return false;
            }
        }

        internal void Loop()
        {
            foreach (Action action in Queue.GetConsumingEnumerable()) {
                try {
                    action();
                }
                catch (Exception ex) {
                    // Logs the exception and keeps looping, whereas on Android an uncaught
                    // exception on a looper thread ends the process.
                    Console.Error.WriteLine($"Unhandled exception on {Thread.Name}: {ex}");
                }
            }
        }

        internal void Quit() => Queue.CompleteAdding();
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper Looper;

        public Handler(Looper looper) => Looper = looper;

        public bool Post(Action action) => Looper.Post(action);
    }

    public class HandlerThread : Java.Lang.Object
    {
        private readonly Thread Thread;
        private Looper? ThreadLooper;

        public HandlerThread(string name)
            => Thread = new Thread(() => ThreadLooper!.Loop()) { Name = name, IsBackground = true };

        public Looper? Looper => Thread.IsAlive ? ThreadLooper : null;

        public void Start()
        {
            ThreadLooper = new Looper(Thread);
            Thread.Start();
        }

        internal static Looper StartNew(string name)
        {
            HandlerThread thread = new(name);
            thread.Start();
            return thread.ThreadLooper!;
        }

        /// <summary>
        /// Returns true even when the thread was never started; Android returns false in that case.
        /// </summary>
        public bool QuitSafely()
        {
            ThreadLooper?.Quit();
            return true;
        }

        public bool Join(long milliseconds)
            => Thread == System.Threading.Thread.CurrentThread || Thread.Join((int)milliseconds);
    }
}

namespace Android.Util
{
    public class Size : Java.Lang.Object
    {
        public Size(int width, int height) => (Width, Height) = (width, height);

        public int Width { get; }
        public int Height { get; }
    }
}

namespace Android.Views
{
    /// <summary>
    /// A target that captured images are written to.
    /// </summary>
    public class Surface : Java.Lang.Object
    {
        internal Surface(Android.Media.ImageReader reader) => Reader = reader;

        internal Android.Media.ImageReader Reader { get; }
    }
}
