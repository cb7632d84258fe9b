namespace SydeZo.Shared.Clients.Api.Models;

/// <summary>
/// The relay bucket a viewer reads, with a token that names that viewer.
/// </summary>
public class ViewerConnectResult
{
    public RelayConnectInfo Relay { get; init; } = new();
}
