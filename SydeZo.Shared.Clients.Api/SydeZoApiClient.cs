/*
 * Wraps the service's HTTP API in typed async methods on top of AuthClient. Each method chains a
 * request through the builder from BuildRequest: path segments, then query values, content, auth
 * and error mapping, then a send. Only the enhancer calls add bearer auth, and they mark it as
 * required. The three EnhanceAsync overloads send a JPEG to the same endpoint and differ only in
 * how the image goes out and how the result comes back: as a stream, as chunks, or as one buffer.
 */
using SydeZo.Shared.Chunky;
using SydeZo.Shared.Client;
using SydeZo.Shared.Clients.Api.Models;
using SydeZo.Shared.Http;
using SydeZo.Shared.Models;
using SydeZo.Shared.TestHost;

using System.Net.Http.Headers;

namespace SydeZo.Shared.Clients.Api;

public class SydeZoApiClient : AuthClient
{
    public SydeZoApiClient(string? bearerToken = null) : base(bearerToken) { }

    public SydeZoApiClient(Uri baseUri, string? bearerToken = null) : base(baseUri, bearerToken) { }

    internal SydeZoApiClient(ITestHost testHost, string? bearerToken = null) : base(testHost, bearerToken) { }

    /// <summary>
    /// The environment variable is read again on every access, and the hard-coded address is used
    /// only when it is unset. A malformed value makes the Uri constructor throw UriFormatException.
    /// </summary>
    protected override Uri DefaultBaseUri => new(Environment.GetEnvironmentVariable("SYDEZO_API_URL") ?? "https://api.vendor.example/");

    public Task<CameraVersionInfo?> GetVersionInfoAsync()
        => BuildRequest(HttpMethod.Get)
            .AddPath("camera", "version")
            .SendAsync<CameraVersionInfo?>();

    /// <summary>
    /// The Guid is formatted with its default hyphenated form.
    /// </summary>
    public Task<CameraConnectResult> CameraConnectAnonymousAsync(Guid? cameraId = null)
        => BuildRequest(HttpMethod.Post)
            .AddPath("camera", "connect", "anonymous")
            .AddQueryString("cid", cameraId?.ToString())
            .SendAsync<CameraConnectResult>();

    /// <summary>
    /// The code becomes a path segment. Errors are mapped through ErrorStatusHandler, so a 404
    /// surfaces as KeyNotFoundException.
    /// </summary>
    public Task<ViewerConnectResult> ViewerConnectCodeAsync(string code, Guid? viewerId = null)
        => BuildRequest(HttpMethod.Post)
            .AddPath("viewer", "connect", "code", code)
            .AddQueryString("vid", viewerId?.ToString())
            .AddErrorStatusHandler(ErrorStatusHandler)
            .SendAsync<ViewerConnectResult>();

    public Task SendTelemetryAsync(TelemetryPayload<object> payload)
        => BuildRequest(HttpMethod.Post)
            .AddPath("collect")
            .AddContent(payload)
            .AddErrorStatusHandler(ErrorStatusHandler)
            .SendAsync();

    /// <summary>
    /// ResponseHeadersRead returns once headers arrive, so the body streams as the caller reads it.
    /// The caller owns the returned stream and should dispose it.
    /// </summary>
    public async Task<Stream> EnhanceAsync(Stream jpegImage, EnhancerOutput output = EnhancerOutput.Soft)
        => await (await BuildRequest(HttpMethod.Post)
            .AddBearerAuth(BearerToken, required: true)
            .AddPath("enhancer", "enhance")
            .AddQueryString("output", output.ToString())
            .AddStreamContent(jpegImage, "image/jpeg")
            .SendAsync(HttpCompletionOption.ResponseHeadersRead))
        .Content.ReadAsStreamAsync();

    /// <summary>
    /// The response body is read as a stream, and ChunkyStream turns it back into chunks for the
    /// caller.
    /// </summary>
    public async Task<IAsyncEnumerable<ReadOnlyMemory<byte>>> EnhanceAsync(IAsyncEnumerable<ReadOnlyMemory<byte>> chunkedJpegImage, EnhancerOutput output = EnhancerOutput.Soft)
        => ChunkyStream.ToAsyncChunks((await (await BuildRequest(HttpMethod.Post)
            .AddBearerAuth(BearerToken, required: true)
            .AddPath("enhancer", "enhance")
            .AddQueryString("output", output.ToString())
            .AddChunkyStreamContent(chunkedJpegImage, "image/jpeg")
            .SendAsync(HttpCompletionOption.ResponseHeadersRead))
        .Content.ReadAsStreamAsync()));

    /// <summary>
    /// Unlike the stream overloads, this one buffers the whole result and disposes the response
    /// before returning.
    /// </summary>
    public async Task<ReadOnlyMemory<byte>> EnhanceAsync(ReadOnlyMemory<byte> jpegImage, EnhancerOutput output = EnhancerOutput.Soft)
    {
        using var response = await BuildRequest(HttpMethod.Post)
            .AddBearerAuth(BearerToken, required: true)
            .AddPath("enhancer", "enhance")
            .AddQueryString("output", output.ToString())
            .AddBinaryContent(jpegImage, "image/jpeg")
            .SendAsync(HttpCompletionOption.ResponseHeadersRead);
        using var responseStream = await response.Content.ReadAsStreamAsync();

        using MemoryStream ms = new MemoryStream();
        await responseStream.CopyToAsync(ms);
        // ToArray copies the buffered bytes, and the array converts implicitly to ReadOnlyMemory.
        return ms.ToArray();
    }

    /// <summary>
    /// Only 400 and 404 map to exceptions; for example, 400 gives an ArgumentException with "Bad
    /// request". Every other status yields null.
    /// </summary>
    private Exception? ErrorStatusHandler(System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.BadRequest => new ArgumentException("Bad request"),
        System.Net.HttpStatusCode.NotFound => new KeyNotFoundException("Code not found"),
        _ => null
    };
}
