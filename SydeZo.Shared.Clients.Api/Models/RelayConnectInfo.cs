namespace SydeZo.Shared.Clients.Api.Models;

/// <summary>
/// Where and how to reach one relay bucket.
/// </summary>
public class RelayConnectInfo
{
    public string BaseUri { get; init; } = "";

    public string Bearer { get; init; } = "";

    public string Bucket { get; init; } = "";
}
