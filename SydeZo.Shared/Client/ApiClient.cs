/*
 * Base for API clients that keeps a base address and an optional bearer token, and hands both to
 * HttpRequestBuilder for each request. Every request also gets a shared HttpClient and a semaphore
 * of 10 slots shared by all instances. The test-host constructor instead takes its client from the
 * host, and takes its token from the host when none is given.
 */
using System.Net.Http.Headers;

using SydeZo.Shared.Http;
using SydeZo.Shared.Models;
using SydeZo.Shared.Serialization;
using SydeZo.Shared.TestHost;

namespace SydeZo.Shared.Client;

public abstract class ApiClient
{
    private readonly Uri BaseUri;
    private readonly HttpClient Client;
    private const int MaxConcurrentConnections = 10;

    public ApiClient(string? bearerToken = null)
        : this((Uri?)null, bearerToken)
    { }

    public ApiClient(Uri? baseUri, string? bearerToken = null)
    {
        // A null argument falls back to DefaultBaseUri, which is null unless a subclass overrides
        // it, and in that case construction fails.
        baseUri ??= DefaultBaseUri;
        if (baseUri == null) {
            throw new NotSupportedException("This API client does not support the default Base URI");
        }
        BaseUri = baseUri;
        BearerToken = bearerToken;
        Client = StaticClient;
    }

    internal ApiClient(ITestHost testHost, string? bearerToken = null)
    {
        BaseUri = new("https://localhost/");
        BearerToken = bearerToken ?? testHost.CreateBearerToken();
        Client = testHost.CreateClient();
    }

    public string? BearerToken { get; set; }

    private static readonly HttpClient StaticClient = new();

    internal HttpRequestBuilder BuildRequest(HttpMethod? method = null)
        => new(Client, BaseUri, method, ConcurrentConnectionsLock);

    protected virtual Uri? DefaultBaseUri => null;

    private static readonly SemaphoreSlim ConcurrentConnectionsLock = new(MaxConcurrentConnections);
}
