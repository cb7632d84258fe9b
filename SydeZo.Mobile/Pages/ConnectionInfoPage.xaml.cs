using SydeZo.Mobile.Services;

namespace SydeZo.Mobile.Pages;

public partial class ConnectionInfoPage : ContentPage
{
    private readonly IWhiteboardSession Session;

    public ConnectionInfoPage(IWhiteboardSession session)
    {
        InitializeComponent();

        Session = session;

        var viewer = session.Viewer;

        UrlLbl.Text = $"On a PC or laptop, view the whiteboard by opening a web browser to " +
                      $"{viewer.Url} and entering the access code";

        var code = viewer.Code;

        // A nine-character code is shown in three groups of three characters; any other code is
        // shown as it is.
        CodeLbl.Text = code.Length == 9 ? $"{code[0..3]}-{code[3..6]}-{code[6..9]}" : code;
    }

    private void OnStopClicked(object sender, EventArgs e)
    {
        // Disabled first so a second tap cannot pause twice; the pause is not awaited, so it is
        // never re-enabled here.
        StopBtn.IsEnabled = false;

        Session.PauseAsync();
    }
}
