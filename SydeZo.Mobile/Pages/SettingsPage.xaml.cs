/*
 * Settings screen that loads the stored settings and camera list once, fills a camera picker and
 * two switches from them, then writes each user change into that same settings object and hands it
 * back to the service. The constructor is private, so the page can only be built through
 * CreateAsync.
 */
using SydeZo.Mobile.Camera;
using SydeZo.Mobile.Services;

namespace SydeZo.Mobile.Pages;

public partial class SettingsPage : ContentPage
{
    private readonly IAppService Service;

    private readonly AppSettings Settings;

    /// <summary>
    /// Awaiting the fetch before construction means the controls are always filled from loaded
    /// data.
    /// </summary>
    public static async Task<SettingsPage> CreateAsync(IAppService service)
    {
        var (settings, cameras) = await service.GetSettingsAndCamerasAsync();
        return new SettingsPage(service, settings, cameras);
    }

    private SettingsPage(IAppService service, AppSettings settings, IEnumerable<ICamera> cameras)
    {
        // Must run first, because the controls assigned below exist only after it.
        InitializeComponent();

        Service = service;
        Settings = settings;

        CameraPicker.ItemsSource = cameras.Select(c => c.DisplayName).ToList();
        // The stored index selects by position, which matches the camera order because Select
        // keeps that order.
        CameraPicker.SelectedIndex = settings.CameraIndex;
        DecreasedFrameRate.IsToggled = settings.DecreasedFrameRateEnabled;
        DisableMotionSensors.IsToggled = settings.DisableMotionSensors;
    }

    private void CameraPicker_Changed(object sender, EventArgs e)
    {
        // Each handler changes the shared Settings instance and sends the whole object, not just
        // the changed field.
        Settings.CameraIndex = CameraPicker.SelectedIndex;
        Service.UpdateSettings(Settings);
    }

    private void DecreasedFrameRate_Toggled(object sender, ToggledEventArgs e)
    {
        Settings.DecreasedFrameRateEnabled = DecreasedFrameRate.IsToggled;
        Service.UpdateSettings(Settings);
    }

    private void DisableMotionSensors_Toggled(object sender, ToggledEventArgs e)
    {
        Settings.DisableMotionSensors = DisableMotionSensors.IsToggled;
        Service.UpdateSettings(Settings);
    }

    /// <summary>
    /// Opens the policy page in the system's preferred browser.
    /// </summary>
    private async void PrivacyPolicy_Clicked(object sender, EventArgs e)
    {
        await Browser.OpenAsync("https://boardcapture-docs.example/docs/privacy.html", BrowserLaunchMode.SystemPreferred);
    }
}
