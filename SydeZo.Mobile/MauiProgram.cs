/*
 * Builds the MAUI app around one AppService instance created up front. That instance is given the
 * platform lifecycle events to hook and is then registered as the singleton IAppService, which
 * App's constructor receives. Pages are registered as transient, so each resolve creates a new
 * page. Fonts are registered under the aliases that XAML refers to.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;
using SydeZo.Mobile.Pages;
using SydeZo.Mobile.Services;

namespace SydeZo.Mobile
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            // app service is created here to make it easier for it to access lifecycle events
            AppService service = new();

            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureLifecycleEvents(events =>
                {
                    // Uses the same instance that RegisterAppServices registers, so the lifecycle
                    // hooks and the injected service share state.
                    service.ConfigureLifecycleEvents(events);
                })
                .ConfigureFonts(fonts=> {
                    // The second argument is the alias that FontFamily values use; the first names
                    // the bundled font file.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                    fonts.AddFont("neucha-v11-latin-regular.ttf", "Neucha");
                    fonts.AddFont("permanent-marker-v9-latin-regular.ttf", "Permanent Marker");
                })
                .RegisterAppServices(service)
                .RegisterViews();

            return builder.Build();
        }

        private static MauiAppBuilder RegisterAppServices(this MauiAppBuilder builder, IAppService service)
        {
            // The generic type is inferred from the parameter's static type, so the service is
            // registered as IAppService only and cannot be resolved as AppService.
            builder.Services.AddSingleton(service);

            return builder;
        }

        private static MauiAppBuilder RegisterViews(this MauiAppBuilder builder)
        {
            // Transient registration gives each navigation or injection a fresh page instance.
            builder.Services.AddTransient<MainPage>();
            builder.Services.AddTransient<PreviewPage>();
            builder.Services.AddTransient<SettingsPage>();
            return builder;
        }
    }
}
