namespace SydeZo.Mobile.Extensions;

public static class NavigationExtensions
{
    /// <summary>
    /// Pops the page when it is on top, and otherwise removes it from the stack. Immediately skips
    /// the wait for the pop.
    /// </summary>
    public static async Task RemoveOrPopAsync(this INavigation navigation, Page page, bool animated, bool immediately = false)
    {
        if (navigation.GetCurrentPage() == page)
        {
            var pop = navigation.PopAsync(animated);
            if (!immediately)
            {
                await pop;
            }
        }
        else if (navigation.NavigationStack.Contains(page))
        {
            navigation.RemovePage(page);
        }
    }

    /// <summary>
    /// Removes the page and every page above it.
    /// </summary>
    public static async Task PopWithChildrenAsync(this INavigation navigation, Page page, bool animated)
    {
        if (!navigation.NavigationStack.Contains(page))
        {
            return;
        }

        while (navigation.GetCurrentPage() != page)
        {
            await navigation.PopAsync(false);
        }

        await navigation.PopAsync(animated);
    }

    public static Page? GetCurrentPage(this INavigation navigation)
        => navigation.NavigationStack.LastOrDefault();
}
