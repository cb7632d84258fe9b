/*
 * Declares the Android launcher activity with the MAUI splash theme, handling size, orientation,
 * UI mode and density changes without being recreated.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace SydeZo.Mobile
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
    }
}
