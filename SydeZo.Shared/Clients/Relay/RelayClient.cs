using System.Collections.Immutable;
using System.Net;

using SydeZo.Shared.Client;
using SydeZo.Shared.Clients.Relay.Models;

namespace SydeZo.Shared.Clients.Relay;

/// <summary>
/// Puts and follows the objects of relay buckets. Object headers travel as HTTP headers with the
/// ObjectHeaderPrefix, and each read asks for a version newer than the last one seen.
/// </summary>
public class RelayClient : ApiClient
{
    public const string ObjectHeaderPrefix = "X-Object-";
    public const string VersionHeader = "X-Version";

    private CancellationTokenSource Subscriptions = new();

    public RelayClient(Uri baseUri, string bearer) : base(baseUri, bearer) { }

    public Task PutObjectAsync(string bucket, string key, ReadOnlyMemory<byte> data, string contentType,
        ImmutableDictionary<string, string> headers)
    {
        var request = BuildRequest(HttpMethod.Put)
            .AddBearerAuth(BearerToken, required: true)
            .AddPath(bucket, key)
            .AddBinaryContent(data, contentType);
        foreach ((string name, string value) in headers) {
            request.AddHeader(ObjectHeaderPrefix + name, value);
        }
        return request.SendAsync();
    }

    /// <summary>
    /// Reads the object in the background and calls back with every new version. Once it can no
    /// longer be read, the callback gets null and the subscription ends.
    /// </summary>
    public void SubscribeObject(string bucket, string key, Action<GetResult<ReadOnlyMemory<byte>>?> callback)
    {
        CancellationToken cancellationToken = Subscriptions.Token;
        _ = Task.Run(async () => {
            string? version = null;
            try {
                while (true) {
                    using HttpResponseMessage response = await BuildRequest(HttpMethod.Get)
                        .AddBearerAuth(BearerToken, required: true)
                        .AddPath(bucket, key)
                        .AddQueryString("after", version)
                        .SendAsync(HttpCompletionOption.ResponseContentRead, cancellationToken);
                    // No newer version arrived within the relay's wait, so ask again.
                    if (response.StatusCode == HttpStatusCode.NoContent) {
                        continue;
                    }
                    version = response.Headers.GetValues(VersionHeader).Single();
                    byte[] value = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                    callback(new GetResult<ReadOnlyMemory<byte>> {
                        Value = value,
                        Headers = response.Headers
                            .Where(header => header.Key.StartsWith(ObjectHeaderPrefix, StringComparison.OrdinalIgnoreCase))
                            .ToImmutableDictionary(header => header.Key[ObjectHeaderPrefix.Length..], header => header.Value.First())
                    });
                }
            }
            catch (Exception) {
                if (!cancellationToken.IsCancellationRequested) {
                    callback(null);
                }
            }
        });
    }

    public void CancelAllSubscriptions()
    {
        CancellationTokenSource cancelled = Subscriptions;
        Subscriptions = new();
        cancelled.Cancel();
    }
}
