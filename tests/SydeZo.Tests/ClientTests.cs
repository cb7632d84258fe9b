/*
 * Exercises SydeZoApiClient and RelayClient against the shared ServerFixture, whose RelayState
 * lets tests look up tokens, remove buckets and read telemetry. Most tests first connect an
 * anonymous camera to get a relay bucket, base URI and bearer token, then drive the clients with
 * them. Error mapping and the checks made before sending use StatusTestHost, an HttpMessageHandler
 * that answers every request with a settable status and records what was sent, so the server is
 * not reached. Relay callbacks arrive asynchronously, so checks wait with
 * ServerFixture.EventuallyAsync or a bounded delay.
 */
using System.Collections.Immutable;
using System.Net;
using System.Text;
using SydeZo.Shared.Clients.Api;
using SydeZo.Shared.Clients.Api.Models;
using SydeZo.Shared.Clients.Relay;
using SydeZo.Shared.Clients.Relay.Models;
using SydeZo.Shared.Models;
using SydeZo.Shared.TestHost;

namespace SydeZo.Tests;

[Collection("server")]
public class ClientTests(ServerFixture server)
{
    /// <summary>
    /// The bytes are never decoded; the enhance calls are expected to return them unchanged, which
    /// is all the assertions compare.
    /// </summary>
    private static readonly byte[] Jpeg = Encoding.ASCII.GetBytes("not really a jpeg");

    [Fact]
    public async Task ViewerConnectsByCodeAndWrongCodesMapToExceptions()
    {
        var camera = await server.ConnectCameraAsync();
        var api = new SydeZoApiClient();

        // A viewer joining by the camera's code shares the camera's bucket but gets a bearer of
        // its own.
        var viewer = await api.ViewerConnectCodeAsync(camera.Viewer.Code, Guid.NewGuid());

        Assert.Equal(camera.Relay.Bucket, viewer.Relay.Bucket);
        Assert.NotEqual(camera.Relay.Bearer, viewer.Relay.Bearer);
        // Picks a nine-digit code that cannot be the camera's. A well-formed but unknown code maps
        // to KeyNotFoundException, while a malformed one maps to ArgumentException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => api.ViewerConnectCodeAsync(camera.Viewer.Code == "000000000" ? "000000001" : "000000000"));
        await Assert.ThrowsAsync<ArgumentException>(() => api.ViewerConnectCodeAsync("12-34"));
    }

    [Fact]
    public async Task EnhanceSendsAllThreeFormsWithTheToken()
    {
        var api = new SydeZoApiClient((await server.ConnectCameraAsync()).Relay.Bearer);

        using var fromStream = new MemoryStream();
        await (await api.EnhanceAsync(new MemoryStream(Jpeg))).CopyToAsync(fromStream);
        var fromChunks = new List<byte>();
        // The chunked form returns an async sequence of chunks, and concatenating them must give
        // back the whole input.
        await foreach (var chunk in await api.EnhanceAsync(Chunks())) {
            fromChunks.AddRange(chunk.ToArray());
        }
        var fromMemory = await api.EnhanceAsync((ReadOnlyMemory<byte>)Jpeg);

        Assert.Equal(Jpeg, fromStream.ToArray());
        Assert.Equal(Jpeg, fromChunks);
        Assert.Equal(Jpeg, fromMemory.ToArray());

        // Task.Yield makes the sequence truly asynchronous, and the split at byte 5 gives two
        // chunks.
        static async IAsyncEnumerable<ReadOnlyMemory<byte>> Chunks()
        {
            await Task.Yield();
            yield return Jpeg.AsMemory(0, 5);
            yield return Jpeg.AsMemory(5);
        }
    }

    [Fact]
    public async Task CreateRestrictedTokenUsesTheCallersToken()
    {
        var api = new SydeZoApiClient((await server.ConnectCameraAsync()).Relay.Bearer);

        var restricted = await api.CreateRestrictedTokenAsync(new CreateRestrictedTokenRequest { ExpirationSeconds = 60 });

        Assert.NotEqual(api.BearerToken, restricted.BearerToken);
        // The new token must be registered in the server state, not merely differ from the
        // caller's.
        Assert.NotNull(server.State.FindToken(restricted.BearerToken));
        // An unknown caller token is refused with a plain HttpRequestException rather than a
        // mapped exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => new SydeZoApiClient("unknown").CreateRestrictedTokenAsync(new()));
    }

    [Fact]
    public async Task RelayClientPutsAndFollowsAnObjectUntilItIsGone()
    {
        var camera = await server.ConnectCameraAsync();
        var relay = new RelayClient(new Uri(camera.Relay.BaseUri), camera.Relay.Bearer);
        var seen = new List<GetResult<ReadOnlyMemory<byte>>?>();
        // The callback runs off the test thread, hence the lock on the list.
        relay.SubscribeObject(camera.Relay.Bucket, "l", result => { lock (seen) seen.Add(result); });

        // The Ticks header put here must come back in the callback's Headers.
        await relay.PutObjectAsync(camera.Relay.Bucket, "l", Jpeg, "image/jpeg", ImmutableDictionary<string, string>.Empty.Add("Ticks", "42"));
        // Each put waits for its callback before the next one, so seen holds one entry per
        // version, in order.
        Assert.True(await ServerFixture.EventuallyAsync(() => seen.Count == 1));
        await relay.PutObjectAsync(camera.Relay.Bucket, "l", new byte[] { 1 }, "image/jpeg", ImmutableDictionary<string, string>.Empty);
        Assert.True(await ServerFixture.EventuallyAsync(() => seen.Count == 2));
        // Removing the bucket makes the subscription report a null result, which is the third and
        // last entry.
        server.State.RemoveBucket(camera.Relay.Bucket);
        Assert.True(await ServerFixture.EventuallyAsync(() => seen.Count == 3));

        Assert.Equal(Jpeg, seen[0]!.Value.ToArray());
        Assert.Equal("42", seen[0]!.Headers["Ticks"]);
        Assert.Equal(new byte[] { 1 }, seen[1]!.Value.ToArray());
        Assert.Null(seen[2]);
    }

    [Fact]
    public async Task CancelledSubscriptionsCallBackNoMore()
    {
        var camera = await server.ConnectCameraAsync();
        var relay = new RelayClient(new Uri(camera.Relay.BaseUri), camera.Relay.Bearer);
        var calls = 0;
        relay.SubscribeObject(camera.Relay.Bucket, "h", _ => Interlocked.Increment(ref calls));
        // A second subscription on another key shows that the cancel covers every subscription,
        // not just one.
        relay.SubscribeObject(camera.Relay.Bucket, "$status", _ => { });

        relay.CancelAllSubscriptions();
        await relay.PutObjectAsync(camera.Relay.Bucket, "h", Jpeg, "image/jpeg", ImmutableDictionary<string, string>.Empty);
        server.State.RemoveBucket(camera.Relay.Bucket);
        // Nothing should happen, so there is no event to wait for; a 300 ms delay bounds how long
        // a stray callback could take to arrive.
        await Task.Delay(300);

        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task TokenlessRelayReadCallsBackNull()
    {
        var camera = await server.ConnectCameraAsync();
        var result = new TaskCompletionSource<GetResult<ReadOnlyMemory<byte>>?>();

        // A refused bearer yields a null result instead of an exception, and TrySetResult
        // tolerates any further callbacks.
        new RelayClient(new Uri(camera.Relay.BaseUri), "refused").SubscribeObject(camera.Relay.Bucket, "l", r => result.TrySetResult(r));

        Assert.Null(await result.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ErrorStatusesMapThroughTheHandlerOrToHttpRequestException()
    {
        var host = new StatusTestHost(HttpStatusCode.InternalServerError);
        var api = new SydeZoApiClient(host);

        // With status 500, both calls raise HttpRequestException, and the exception carries the
        // status.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => api.ViewerConnectCodeAsync("123456789"));
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetVersionInfoAsync());
        host.Status = HttpStatusCode.NotFound;
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetVersionInfoAsync());
        // With status 404, connect-by-code maps to KeyNotFoundException while GetVersionInfoAsync
        // still throws HttpRequestException, so the mapping depends on the call.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => api.ViewerConnectCodeAsync("123456789"));

        Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
        // Four calls gave four recorded requests, so each call was sent exactly once.
        Assert.Equal(4, host.Requests.Count);
        Assert.Equal("/viewer/connect/code/123456789", host.Requests[0].RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task RequiredTokenMissingFailsBeforeSending()
    {
        var host = new StatusTestHost(HttpStatusCode.OK);
        // The token is cleared after construction, so calls that need a token must fail.
        var api = new SydeZoApiClient(host) { BearerToken = null };

        await Assert.ThrowsAsync<InvalidOperationException>(() => api.EnhanceAsync((ReadOnlyMemory<byte>)Jpeg));
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.EnhanceAsync(new MemoryStream(Jpeg)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateRestrictedTokenAsync(new()));

        // No request was recorded, so for all three call forms the missing token is caught before
        // sending.
        Assert.Empty(host.Requests);
    }

    [Fact]
    public async Task TelemetryDeliversQueuedEventsWithTheNextSend()
    {
        // Telemetry is static, so its common properties and queue are shared across tests; the
        // unique marker picks this test's payload out of the server's list.
        Telemetry.CommonProperties = new { CameraId = "telemetry-test" };
        var marker = Guid.NewGuid().ToString();

        // Queued without sending; the exception sent next must carry this event in the same
        // payload, as the Single below requires.
        Telemetry.Send(new { EventName = "Queued", Marker = marker }, sendImmediately: false);
        Telemetry.SendException(new InvalidOperationException(marker));

        Assert.True(await ServerFixture.EventuallyAsync(() => server.State.Telemetry.Any(p => p.Contains(marker))));
        var payload = server.State.Telemetry.Single(p => p.Contains(marker));
        Assert.Contains("\"eventName\":\"Queued\"", payload);
        Assert.Contains("\"exception\":\"System.InvalidOperationException\"", payload);
        Assert.Contains("\"commonProperties\":{\"cameraId\":\"telemetry-test\"}", payload);
    }

    private class StatusTestHost(HttpStatusCode status) : HttpMessageHandler, ITestHost
    {
        /// <summary>
        /// A public field, so a test can change the status between calls.
        /// </summary>
        public HttpStatusCode Status = status;
        public List<HttpRequestMessage> Requests { get; } = new();

        public string CreateBearerToken() => "test-token";

        /// <summary>
        /// Every client made from the host sends through this handler, so no network is used.
        /// </summary>
        public HttpClient CreateClient() => new(this);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests are kept rather than disposed, so tests can read their URIs after the
            // calls.
            Requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(Status));
        }
    }
}
