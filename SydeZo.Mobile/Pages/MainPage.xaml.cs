using SydeZo.Mobile.Services;
using SydeZo.Shared.Clients.Api;

namespace SydeZo.Mobile.Pages;

public partial class MainPage : ContentPage
{
    private readonly IAppService Service;

    public MainPage(IAppService service)
    {
        InitializeComponent();

        Service = service;

        Service.OnStateChange += Service_OnStateChange;

        UpdateControlStates(false);

        // Not awaited from the constructor; the start buttons stay usable until the check returns
        // false.
        CheckVersionAsync();
    }

    private async void CheckVersionAsync()
    {
        if (!await Service.CheckVersionAsync())
        {
            StartBtn.IsEnabled = false;
            NewSessionBtn.IsEnabled = false;

            await DisplayAlert("Unsupported Version", "This version of the SydeZo app is no longer supported. Please update to the latest version in the app store.", "OK");
        }
    }

    private void Start_Clicked(object sender, EventArgs e)
    {
        StartOrResumeSession(Service.Session);
    }

    private void NewSession_Clicked(object sender, EventArgs e)
    {
        StartOrResumeSession(null);
    }

    private async void StartOrResumeSession(IWhiteboardSession session)
    {
        UpdateControlStates(true);

        try
        {
            if (!await Service.RequestPermissionsAsync(this))
            {
                return;
            }

            // Try to avoid using cellular data, display a warning if necessary
            if (!Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.WiFi) &&
                !Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.Ethernet))
            {
                // Shown after permissions are granted and before any session starts; the user can
                // still continue on cellular data.
                await WiFiWarningPage.DoModalAsync(Navigation);
            }

            if (session == null)
            {
                // Tear down any existing session
                if (Service.Session != null)
                {
                    // Only reached from "Start a New Session", where the existing session is
                    // replaced instead of resumed.
                    await Service.Session.StopAsync();
                }

                // Stopping the old session can raise a state change that resets the buttons, so
                // they are disabled again before the new start.
                UpdateControlStates(true);

                // Start a new session
                session = await Service.StartSessionAsync();

                // The capture sound is checked only for a new session, so resuming does not repeat
                // the mute reminder.
                if (session.Camera.ProducesCaptureSound)
                {
                    // Display a message reminding users to mute their device
                    await MuteWarningPage.DoModalAsync(Navigation);
                }
            }
            else
            {
                await session.ResumeAsync();
            }

            // Display the preview page
            var previewPage = new PreviewPage(session);

            await Navigation.PushAsync(previewPage);
        }
        catch (Exception ex)
        {
            Telemetry.SendException(ex, serious: false);

            await DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            // Runs on success, failure and denied permissions alike, so the buttons are always
            // re-enabled when this returns.
            UpdateControlStates(false);
        }
    }

    private async void Settings_Clicked(object sender, EventArgs e)
    {
        var page = await SettingsPage.CreateAsync(Service);

        await Navigation.PushAsync(page);
    }

    private void UpdateControlStates(bool active)
    {
        // Update active session state
        if (Service.Session == null)
        {
            StartBtn.Text = "Share a Whiteboard";

            NewSessionBtn.IsVisible = false;
        }
        else
        {
            StartBtn.Text = "Resume Sharing";

            NewSessionBtn.Text = "Start a New Session";
            NewSessionBtn.IsVisible = true;
        }

        // Update button/activity indicator enabled state
        StartBtn.IsEnabled = !active;
        NewSessionBtn.IsEnabled = !active;
        ActivityIcon.IsRunning = active;
    }

    /// <summary>
    /// Fires on any thread; a transition counts as busy even while passing through Closed or None.
    /// </summary>
    private void Service_OnStateChange(IWhiteboardSession parent, WhiteboardSessionState state, bool isTransitioning)
    {
        // If we are running on a background thread, push this back to the main thread UI thread
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The session hasn't started, is paused or was closed, either as the result of the user stopping it or when it failed,
            // and we're not in the middle of a transition to a new state, so reset back
            if ((state == WhiteboardSessionState.Closed || state == WhiteboardSessionState.None || state == WhiteboardSessionState.Paused) && !isTransitioning)
            {
                UpdateControlStates(false);
            }
            // Otherwise, make sure controls reflect a session being in progress
            else
            {
                UpdateControlStates(true);
            }
        });
    }
}
