/*
 * Shows a live preview of a whiteboard sharing session. The constructor subscribes to the
 * session's state, frame and viewer-count events. Frames go to the canvas drawable and trigger
 * redraws. State changes toggle the stop button and close the page once the session settles
 * outside Active. A zero viewer count pushes a connection info page, which is removed once someone
 * joins. Removing the page pauses a still-active session and drops the subscriptions.
 */
using SydeZo.Mobile.Extensions;
using SydeZo.Mobile.Services;
using SydeZo.Shared.Clients.Api;

namespace SydeZo.Mobile.Pages;

public partial class PreviewPage : ContentPage
{
    private readonly IWhiteboardSession Session;
    private Page? PopoverPage;

    public PreviewPage(IWhiteboardSession session)
    {
        InitializeComponent();

        Session = session;
        session.OnStateChange += Session_OnStateChange;
        session.OnFrame += Session_OnFrame;
        session.OnViewerCountChange += Session_OnViewerCountChange;

        // Only a nine-character code is formatted in groups of three, so "123456789" shows as
        // "123-456-789" after the URL.
        if (session.Viewer is not null && session.Viewer.Code.Length == 9)
        {
            var code = session.Viewer.Code;
            StatusLbl.Text = $"{session.Viewer.Url} {code[..3]}-{code[3..6]}-{code[6..]}";
        }
        else
        {
            StatusLbl.Text = "No connection details provided";
        }
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        // Replays the current count on arrival, so the connection info page also appears when the
        // count was already zero before this page was shown.
        Session_OnViewerCountChange(Session, Session.ViewerCount);
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);

        // A page that is only covered, for example by the connection info page, stays in the
        // stack; only one that was actually removed pauses the session.
        if (!Navigation.NavigationStack.Contains(this)
            && Session.State == WhiteboardSessionState.Active
            && !Session.IsStateTransitioning)
        {
            // The page was left while sharing was still active; pause the session.
            Session.TryPause();
        }

        // A removed page is never shown again, since resuming makes a new one, so it stops
        // following the session.
        if (!Navigation.NavigationStack.Contains(this))
        {
            Session.OnStateChange -= Session_OnStateChange;
            Session.OnFrame -= Session_OnFrame;
            Session.OnViewerCountChange -= Session_OnViewerCountChange;
        }
    }

    void OnStopClicked(object? sender, EventArgs e)
    {
        // Disabled at once to stop repeated taps; only a state change reporting a settled Active
        // state enables it again.
        StopBtn.IsEnabled = false;
        if (Session.State == WhiteboardSessionState.Active
            && !Session.IsStateTransitioning)
        {
            Session.TryPause();
        }
    }

    void Session_OnStateChange(IWhiteboardSession session, WhiteboardSessionState state, bool isTransitioning)
    {
        // All UI work from session events is marshalled onto the main thread.
        MainThread.BeginInvokeOnMainThread(
            async () =>
            {
                if (state == WhiteboardSessionState.Active && !isTransitioning)
                {
                    StopBtn.IsEnabled = true;
                }
                else
                {
                    StopBtn.IsEnabled = false;
                }

                // Only a settled non-active state closes the page, and any fatal error is reported
                // and shown first.
                if (state != WhiteboardSessionState.Active && !isTransitioning)
                {
                    if (session.FatalError is Exception exception)
                    {
                        Telemetry.SendException(exception);
                        await DisplayAlert("Error", exception.Message, "OK");
                    }

                    await Navigation.PopWithChildrenAsync(this, animated: false);
                }
            }
        );
    }

    void Session_OnFrame(IWhiteboardSession session, ReadOnlyMemory<byte> frame)
    {
        (PreviewCanvas.Drawable as PreviewCanvasDrawable)?.OnFrame(frame);

        MainThread.BeginInvokeOnMainThread(
            () => PreviewCanvas.Invalidate()
        );
    }

    void Session_OnViewerCountChange(IWhiteboardSession session, int viewerCount)
    {
        MainThread.BeginInvokeOnMainThread(
            async () =>
            {
                // PopoverPage keeps track of the pushed info page, so it is pushed at most once
                // and removed when viewers arrive. The current-page check avoids pushing it over
                // some other page.
                if (viewerCount == 0
                    && PopoverPage is null
                    && session.Viewer is not null
                    && Navigation.GetCurrentPage() == this)
                {
                    PopoverPage = new ConnectionInfoPage(session);
                    await Navigation.PushAsync(PopoverPage);
                }
                else if (viewerCount > 0 && PopoverPage is not null)
                {
                    await Navigation.RemoveOrPopAsync(PopoverPage, animated: false);
                    PopoverPage = null;
                }
            }
        );
    }
}
