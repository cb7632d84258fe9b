namespace SydeZo.Shared.TestHost;

/// <summary>
/// Routes an API client's requests to a host under test instead of the network.
/// </summary>
public interface ITestHost
{
    string CreateBearerToken();

    HttpClient CreateClient();
}
