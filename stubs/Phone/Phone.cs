// Stand-in for the Android phone that runs the app: it starts the app as Android does, shows the
// page on top as text, passes on the user's taps, and answers the prompts that Android would show.
// Where MAUI's portable build has no hook (the camera permission, alerts), it patches that call
// with Harmony. Settings: SYDEZO_DENY_CAMERA="1" denies the camera permission.
using System.Reflection;
using System.Text;
using Android.OS;
using Android.Runtime;
using HarmonyLib;
using Microsoft.Maui.Controls;
using SydeZo.Mobile;

namespace SydeZo.Stubs.Phone;

public class Phone
{
    private static Phone? Current;
    private readonly TextWriter Output;
    private string? LastScreen;

    private Phone(TextWriter output) => Output = output;

    public MainApplication Application { get; private set; } = null!;
    public MainActivity Activity { get; private set; } = null!;
    public IServiceProvider Services => Application.Services;
    public NavigationPage Navigation => (NavigationPage)((Window)Activity.MauiWindow!).Page!;
    public Page Top => Navigation.CurrentPage;

    /// <summary>
    /// Every alert shown, as "title: message".
    /// </summary>
    public List<string> Alerts { get; } = new();

    /// <summary>
    /// Every address given to the browser.
    /// </summary>
    public List<Uri> Browsed { get; } = new();

    /// <summary>
    /// Starts the app as Android does: the application, then the main activity and its window,
    /// all on the main thread.
    /// </summary>
    public static async Task<Phone> StartAsync(TextWriter output)
    {
        var phone = Current = new Phone(output);
        Patch();
        await phone.OnMainAsync(() => {
            phone.Application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            phone.Application.OnCreate();
            typeof(Microsoft.Maui.ApplicationModel.Browser).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { new StandInBrowser() });
            phone.Activity = new MainActivity();
            phone.Activity.PerformCreate(null);
            var navigation = new StandInNavigationHandler();
            navigation.SetMauiContext(new Microsoft.Maui.MauiContext(phone.Services));
            phone.Navigation.Handler = navigation;
            return true;
        });
        return phone;
    }

    public Task<T> OnMainAsync<T>(Func<T> action)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Handler(Looper.MainLooper).Post(() => {
            try {
                result.SetResult(action());
            }
            catch (Exception ex) {
                result.SetException(ex);
            }
        });
        return result.Task;
    }

    /// <summary>
    /// The page on top as text: its title, labels, buttons, switches, picker and activity.
    /// </summary>
    public Task<string> ScreenAsync() => OnMainAsync(() => {
        var screen = new StringBuilder($"== {Top.Title} ==\n");
        foreach (var element in ((IVisualTreeElement)Top).GetVisualTreeDescendants()) {
            screen.Append(element switch {
                Label label when !string.IsNullOrEmpty(label.Text) => $"  {label.Text}\n",
                Button button => $"  [{button.Text}]{(!button.IsVisible ? " (hidden)" : !button.IsEnabled ? " (disabled)" : "")}\n",
                Switch toggle => $"  switch {(toggle.IsToggled ? "on" : "off")}\n",
                Picker picker => $"  {picker.Title}: {string.Join(", ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? $"({item})" : item))}\n",
                ActivityIndicator { IsRunning: true } => "  (working...)\n",
                _ => ""
            });
        }
        return screen.ToString();
    });

    /// <summary>
    /// Prints the page on top when it has changed since it was last printed.
    /// </summary>
    public async Task RefreshAsync()
    {
        var screen = await ScreenAsync();
        if (screen != LastScreen) {
            LastScreen = screen;
            Output.Write(screen);
        }
    }

    public Task<bool> TapAsync(string text) => OnMainAsync(() => {
        var button = Find<Button>(b => b.Text == text && b.IsVisible);
        if (button is not { IsEnabled: true }) {
            return false;
        }
        ((IButtonController)button).SendClicked();
        return true;
    });

    public Task<bool> ToggleAsync(string label) => OnMainAsync(() => {
        var toggle = Find<Switch>(s => s.Parent is Layout layout && layout.OfType<Label>().Any(l => l.Text == label));
        if (toggle != null) {
            toggle.IsToggled = !toggle.IsToggled;
        }
        return toggle != null;
    });

    public Task<bool> PickAsync(string item) => OnMainAsync(() => {
        var picker = Find<Picker>(p => p.Items.Contains(item));
        if (picker != null) {
            picker.SelectedIndex = picker.Items.IndexOf(item);
        }
        return picker != null;
    });

    /// <summary>
    /// Android's back button: pops the page on top, unless it is the main page.
    /// </summary>
    public async Task<bool> BackAsync()
    {
        var pop = await OnMainAsync(() => Navigation.Navigation.NavigationStack.Count > 1 ? Navigation.PopAsync() : null);
        if (pop == null) {
            return false;
        }
        await pop;
        return true;
    }

    /// <summary>
    /// The home button: the activity is paused, then stopped.
    /// </summary>
    public Task<bool> HomeAsync() => OnMainAsync(() => {
        Output.WriteLine("-- home: the activity is paused");
        Activity.PerformPause();
        Output.WriteLine("-- home: the activity is stopped");
        Activity.PerformStop();
        return true;
    });

    private T? Find<T>(Func<T, bool> match) where T : class
        => ((IVisualTreeElement)Top).GetVisualTreeDescendants().OfType<T>().FirstOrDefault(match);

    private static void Patch()
    {
        var harmony = new Harmony("SydeZo.Stubs.Phone");
        if (harmony.GetPatchedMethods().Any()) {
            return;
        }
        harmony.Patch(AccessTools.Method(typeof(Page), nameof(Page.DisplayAlert), new[] { typeof(string), typeof(string), typeof(string) }),
            prefix: new HarmonyMethod(typeof(Phone), nameof(AlertPrefix)));
        var permission = typeof(Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission);
        harmony.Patch(AccessTools.Method(permission, "CheckStatusAsync"), prefix: new HarmonyMethod(typeof(Phone), nameof(CheckStatusPrefix)));
        harmony.Patch(AccessTools.Method(permission, "RequestAsync"), prefix: new HarmonyMethod(typeof(Phone), nameof(RequestPrefix)));
        harmony.Patch(AccessTools.Method(permission, "ShouldShowRationale"), prefix: new HarmonyMethod(typeof(Phone), nameof(RationalePrefix)));
    }

    /// <summary>
    /// Shows the alert and answers it with its button.
    /// </summary>
    private static bool AlertPrefix(string __0, string __1, string __2, ref Task __result)
    {
        Current!.Alerts.Add($"{__0}: {__1}");
        Current.Output.WriteLine($"!! {__0}: {__1} [{__2}]");
        __result = Task.CompletedTask;
        return false;
    }

    private static bool CheckStatusPrefix(ref Task<Microsoft.Maui.ApplicationModel.PermissionStatus> __result)
    {
        __result = Task.FromResult(Microsoft.Maui.ApplicationModel.PermissionStatus.Unknown);
        return false;
    }

    private static bool RequestPrefix(object __instance, ref Task<Microsoft.Maui.ApplicationModel.PermissionStatus> __result)
    {
        var granted = Environment.GetEnvironmentVariable("SYDEZO_DENY_CAMERA") != "1";
        Current!.Output.WriteLine($"?? Allow SydeZo to use the {__instance.GetType().Name.ToLowerInvariant()}? {(granted ? "Allow" : "Deny")}");
        __result = Task.FromResult(granted ? Microsoft.Maui.ApplicationModel.PermissionStatus.Granted : Microsoft.Maui.ApplicationModel.PermissionStatus.Denied);
        return false;
    }

    private static bool RationalePrefix(ref bool __result)
    {
        __result = false;
        return false;
    }

    /// <summary>
    /// Shows each navigation at once, as Android's navigation view does once its transition ends.
    /// </summary>
    private class StandInNavigationHandler() : Microsoft.Maui.Handlers.ViewHandler<Microsoft.Maui.IStackNavigationView, object>(
        new Microsoft.Maui.PropertyMapper<Microsoft.Maui.IStackNavigationView, StandInNavigationHandler>(),
        new Microsoft.Maui.CommandMapper<Microsoft.Maui.IStackNavigationView, StandInNavigationHandler> {
            [nameof(Microsoft.Maui.IStackNavigation.RequestNavigation)] = (_, view, request)
                => view.NavigationFinished(((Microsoft.Maui.NavigationRequest)request!).NavigationStack)
        })
    {
        protected override object CreatePlatformView() => new();
    }

    private class StandInBrowser : Microsoft.Maui.ApplicationModel.IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, Microsoft.Maui.ApplicationModel.BrowserLaunchOptions options)
        {
            Current!.Browsed.Add(uri);
            Current.Output.WriteLine($">> browser opens {uri}");
            return Task.FromResult(true);
        }
    }
}
