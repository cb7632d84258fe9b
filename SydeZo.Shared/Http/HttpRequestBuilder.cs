/*
 * Collects a path, a query, headers, a bearer token and one body, then builds a single
 * HttpRequestMessage in SendAsync. Each send holds the shared semaphore only around the HttpClient
 * call, so whoever creates the semaphore sets how many requests can be in flight. With
 * ResponseContentRead the body is buffered before the semaphore is released. A non-success status
 * disposes the response and throws. The two overloads without arguments read the response and
 * dispose it, while the third gives it to the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

using SydeZo.Shared.Chunky;
using SydeZo.Shared.Serialization;

namespace SydeZo.Shared.Http;

/// <summary>
/// Collects the parts of one request, then sends it while holding the shared connection semaphore.
/// </summary>
public class HttpRequestBuilder
{
    private readonly HttpClient Client;
    private readonly Uri BaseUri;
    private readonly HttpMethod Method;
    private readonly SemaphoreSlim ConnectionLock;
    private readonly List<string> PathSegments = new();
    private readonly List<string> QueryParts = new();
    private readonly List<(string Name, string Value)> Headers = new();
    private string? BearerToken;
    private HttpContent? Content;
    private Func<HttpStatusCode, Exception?>? ErrorStatusHandler;

    internal HttpRequestBuilder(HttpClient client, Uri baseUri, HttpMethod? method, SemaphoreSlim connectionLock)
    {
        Client = client;
        BaseUri = baseUri;
        // A null method means GET.
        Method = method ?? HttpMethod.Get;
        ConnectionLock = connectionLock;
    }

    public HttpRequestBuilder AddPath(params string[] segments)
    {
        // Each segment is escaped on its own, so a slash inside a key stays within one segment.
        // For example, AddPath("a b", "c/d") gives "a%20b/c%2Fd". Repeated calls append segments.
        PathSegments.AddRange(segments.Select(Uri.EscapeDataString));
        return this;
    }

    /// <summary>
    /// A null value leaves the parameter out.
    /// </summary>
    public HttpRequestBuilder AddQueryString(string name, string? value)
    {
        if (value != null) {
            // Both name and value are escaped. Parts keep the order in which they were added.
            QueryParts.Add($"{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}");
        }
        return this;
    }

    public HttpRequestBuilder AddHeader(string name, string value)
    {
        Headers.Add((name, value));
        return this;
    }

    /// <summary>
    /// A required token that is missing throws here, before anything is sent.
    /// </summary>
    public HttpRequestBuilder AddBearerAuth(string? token, bool required = false)
    {
        // Only a required token is checked. An optional null token leaves out the Authorization
        // header.
        if (string.IsNullOrEmpty(token) && required) {
            throw new InvalidOperationException("This request requires a bearer token");
        }
        // A later call replaces an earlier token.
        BearerToken = token;
        return this;
    }

    public HttpRequestBuilder AddContent<T>(T body)
    {
        // Every content method replaces any earlier body, so only the last one added is sent.
        Content = JsonContent.Create(body, options: SerializerOptions.Default);
        return this;
    }

    public HttpRequestBuilder AddStreamContent(Stream stream, string contentType)
        => SetContent(new StreamContent(stream), contentType);

    public HttpRequestBuilder AddChunkyStreamContent(IAsyncEnumerable<ReadOnlyMemory<byte>> chunks, string contentType)
        => SetContent(ChunkyStream.ToHttpContent(chunks), contentType);

    public HttpRequestBuilder AddBinaryContent(ReadOnlyMemory<byte> data, string contentType)
        => SetContent(new ReadOnlyMemoryContent(data), contentType);

    /// <summary>
    /// The handler maps a non-success status to the exception to throw; null falls back to
    /// HttpRequestException.
    /// </summary>
    public HttpRequestBuilder AddErrorStatusHandler(Func<HttpStatusCode, Exception?> handler)
    {
        ErrorStatusHandler = handler;
        return this;
    }

    public async Task<T> SendAsync<T>()
    {
        using HttpResponseMessage response = await SendAsync(HttpCompletionOption.ResponseContentRead);
        // The null-forgiving operator hides that a JSON body of null yields null or default.
        return (await response.Content.ReadFromJsonAsync<T>(SerializerOptions.Default))!;
    }

    public async Task SendAsync()
    {
        using HttpResponseMessage response = await SendAsync(HttpCompletionOption.ResponseContentRead);
    }

    /// <summary>
    /// The caller owns the returned response.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(HttpCompletionOption completionOption,
        CancellationToken cancellationToken = default)
    {
        string path = string.Join("/", PathSegments);
        string query = QueryParts.Count > 0 ? "?" + string.Join("&", QueryParts) : "";
        using HttpRequestMessage request = new(Method, new Uri(BaseUri, path + query)) { Content = Content };
        if (BearerToken != null) {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
        }
        foreach ((string name, string value) in Headers) {
            // The header format is not validated. A content header name such as Content-Type is
            // rejected on request headers, and that failure is silent.
            request.Headers.TryAddWithoutValidation(name, value);
        }

        HttpResponseMessage response;
        // If the wait is cancelled, it throws before the try block, so no release is owed.
        await ConnectionLock.WaitAsync(cancellationToken);
        try {
            response = await Client.SendAsync(request, completionOption, cancellationToken);
        }
        finally {
            // The semaphore is released whether the send succeeds, throws or is cancelled.
            ConnectionLock.Release();
        }

        if (!response.IsSuccessStatusCode) {
            // The caller never receives an error response, so it is disposed here before the
            // throw.
            response.Dispose();
            // A handler that returns null, or no handler at all, falls back to an
            // HttpRequestException that carries the status code.
            throw ErrorStatusHandler?.Invoke(response.StatusCode)
                ?? new HttpRequestException($"Request failed with status {(int)response.StatusCode}", null, response.StatusCode);
        }
        return response;
    }

    private HttpRequestBuilder SetContent(HttpContent content, string contentType)
    {
        // The contentType must be a bare media type such as image/jpeg. The MediaTypeHeaderValue
        // constructor throws on parameters like "; charset=utf-8".
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        Content = content;
        return this;
    }
}
