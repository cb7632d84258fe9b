/*
 * Shows a warning page and lets a caller await its dismissal. DoModalAsync pushes the page and
 * then waits on ContinueEvent. That event is reset whenever the page is navigated to and set
 * whenever it is navigated away from, so the wait ends however the page is left.
 */
using Nito.AsyncEx;
using SydeZo.Mobile.Extensions;

namespace SydeZo.Mobile.Pages;

public partial class MuteWarningPage : ContentPage
{
    public AsyncManualResetEvent ContinueEvent { get; } = new();

    public MuteWarningPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        // Resetting on arrival makes waiters block again if the page is shown a second time.
        ContinueEvent.Reset();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        ContinueEvent.Set();
    }

    void OnContinueClicked(object? sender, EventArgs e)
    {
        Navigation.RemoveOrPopAsync(this, animated: true, immediately: true);
    }

    public static async Task DoModalAsync(INavigation navigation)
    {
        var page = new MuteWarningPage();

        await navigation.PushAsync(page);
        await page.ContinueEvent.WaitAsync();
    }
}
