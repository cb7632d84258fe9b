/*
 * Shows a warning page that DoModalAsync pushes and then waits on: the page resets ContinueEvent
 * when navigated to and sets it when navigated from, so tapping Continue, going back or any other
 * navigation away ends the wait.
 */
using Nito.AsyncEx;
using SydeZo.Mobile.Extensions;

namespace SydeZo.Mobile.Pages;

public partial class WiFiWarningPage : ContentPage
{
    /// <summary>
    /// Set when the page is left, however that happens.
    /// </summary>
    public AsyncManualResetEvent ContinueEvent { get; } = new();

    public WiFiWarningPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        ContinueEvent.Reset();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        ContinueEvent.Set();
    }

    void OnContinueClicked(object? sender, EventArgs e)
    {
        // The pop is not awaited here; the caller's wait ends through OnNavigatedFrom instead.
        Navigation.RemoveOrPopAsync(this, animated: true, immediately: true);
    }

    public static async Task DoModalAsync(INavigation navigation)
    {
        var page = new WiFiWarningPage();

        await navigation.PushAsync(page);
        await page.ContinueEvent.WaitAsync();
    }
}
