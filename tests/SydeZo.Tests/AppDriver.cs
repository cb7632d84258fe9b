using SydeZo.Mobile.Services;
using SydeZo.Stubs.Phone;

namespace SydeZo.Tests;

/// <summary>
/// Drives the app on the phone stand-in as its user does.
/// </summary>
public static class AppDriver
{
    private static readonly string[] Settings = { "SYDEZO_CAMERA_DIR", "SYDEZO_CAPTURE_SOUND", "SYDEZO_CELLULAR", "SYDEZO_DENY_CAMERA" };

    /// <summary>
    /// Starts the app with fresh preferences, unless a data folder is given, and the phone
    /// settings given as NAME=value.
    /// </summary>
    public static async Task<Phone> StartAsync(string? dataFolder = null, params string[] settings)
    {
        foreach (var name in Settings) {
            Environment.SetEnvironmentVariable(name, null);
        }
        foreach (var setting in settings) {
            Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Split('=', 2)[1]);
        }
        Environment.SetEnvironmentVariable("SYDEZO_DATA_DIR", dataFolder ?? Directory.CreateTempSubdirectory().FullName);
        var phone = await Phone.StartAsync(TextWriter.Null);
        Assert.True(await phone.ShowsAsync("[Share a Whiteboard]"));
        return phone;
    }

    public static IAppService Service(this Phone phone) => phone.Services.GetRequiredService<IAppService>();

    public static Task<bool> ShowsAsync(this Phone phone, string text, int milliseconds = 10_000)
        => ServerFixture.EventuallyAsync(async () => (await phone.ScreenAsync()).Contains(text), milliseconds);

    public static async Task TapAsync(this Phone phone, string text, string then)
    {
        Assert.True(await phone.ShowsAsync($"[{text}]\n"), await phone.ScreenAsync());
        Assert.True(await phone.TapAsync(text));
        Assert.True(await phone.ShowsAsync(then), await phone.ScreenAsync());
    }

    /// <summary>
    /// Shares a whiteboard and returns its code, as the connection info page shows it.
    /// </summary>
    public static async Task<string> ShareAsync(this Phone phone, string button = "Share a Whiteboard")
    {
        await phone.TapAsync(button, "== ConnectionInfoPage ==");
        return phone.Service().Session!.Viewer.Code;
    }
}
