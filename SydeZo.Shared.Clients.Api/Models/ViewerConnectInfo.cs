namespace SydeZo.Shared.Clients.Api.Models;

/// <summary>
/// What a camera shows so a viewer can join: the viewer page's address and the nine-digit code.
/// </summary>
public class ViewerConnectInfo
{
    public string Url { get; init; } = "";

    public string Code { get; init; } = "";
}
