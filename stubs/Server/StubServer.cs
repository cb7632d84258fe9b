// Stand-in for the SydeZo API and relay servers: the endpoints that the shared clients call.
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.RegularExpressions;

using SydeZo.Shared.Clients.Api.Models;
using SydeZo.Shared.Clients.Relay;
using SydeZo.Shared.Models;
using SydeZo.Shared.Serialization;

namespace SydeZo.Stubs.Server;

public static class StubServer
{
    public static WebApplication Build(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(options => SerializerOptions.ConfigureSerializer(options.SerializerOptions));
        var state = new RelayState(builder.Configuration["MinimumVersion"] ?? "1.0.0");
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        app.Use(async (context, next) => {
            await next();
            Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
        });

        // API
        app.MapGet("/camera/version", () => new CameraVersionInfo { MinimumVersionString = state.MinimumVersion });

        app.MapPost("/camera/connect/anonymous", (HttpRequest request, string? cid) => {
            var (bucket, code) = state.CreateBucket();
            return new CameraConnectResult {
                Relay = RelayInfo(request, bucket, state.CreateToken(bucket, $"camera:{cid ?? Guid.NewGuid().ToString()}")),
                Viewer = new ViewerConnectInfo { Url = $"{request.Scheme}://{request.Host}/view", Code = code }
            };
        });

        app.MapPost("/viewer/connect/code/{code}", (HttpRequest request, string code, string? vid) => {
            if (!Regex.IsMatch(code, "^[0-9]{9}$")) {
                return Results.BadRequest();
            }
            if (state.FindBucketByCode(code) is not string bucket) {
                return Results.NotFound();
            }
            return Results.Ok(new ViewerConnectResult {
                Relay = RelayInfo(request, bucket, state.CreateToken(bucket, $"viewer:{vid ?? Guid.NewGuid().ToString()}"))
            });
        });

        app.MapPost("/collect", async (HttpRequest request) => {
            string payload = await new StreamReader(request.Body).ReadToEndAsync();
            Console.WriteLine($"telemetry: {payload}");
            state.Telemetry.Enqueue(payload);
            return Results.Ok();
        });

        app.MapPost("/auth/restrict", (HttpRequest request) =>
            state.FindToken(Bearer(request)) is RelayState.Token token
                ? Results.Ok(new CreateRestrictedTokenResult { BearerToken = state.CreateToken(token.Bucket, token.Client) })
                : Results.Unauthorized());

        // A stand-in for the image enhancer: it hands back the uploaded image.
        app.MapPost("/enhancer/enhance", async (HttpContext context) => {
            if (state.FindToken(Bearer(context.Request)) is null) {
                return Results.Unauthorized();
            }
            using MemoryStream image = new();
            await context.Request.Body.CopyToAsync(image);
            return Results.File(image.ToArray(), "image/jpeg");
        });

        // Relay
        app.MapPut("/relay/{bucket}/{key}", async (HttpRequest request, string bucket, string key) => {
            if (Authorize(state, request, bucket) is IResult refused) {
                return refused;
            }
            if (key == RelayState.StatusKey) {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            using MemoryStream data = new();
            await request.Body.CopyToAsync(data);
            var headers = request.Headers
                .Where(header => header.Key.StartsWith(RelayClient.ObjectHeaderPrefix, StringComparison.OrdinalIgnoreCase))
                .ToImmutableDictionary(header => header.Key, header => header.Value.ToString());
            state.Put(bucket, key, data.ToArray(), request.ContentType ?? "application/octet-stream", headers);
            return Results.Ok();
        });

        app.MapGet("/relay/{bucket}/{key}", async (HttpContext context, string bucket, string key, long? after) => {
            if (Authorize(state, context.Request, bucket) is IResult refused) {
                return refused;
            }
            if (await state.ReadAsync(bucket, key, after ?? 0, context.RequestAborted) is not RelayState.StoredObject stored) {
                return Results.NoContent();
            }
            context.Response.Headers[RelayClient.VersionHeader] = stored.Version.ToString();
            foreach (var (name, value) in stored.Headers) {
                context.Response.Headers[name] = value;
            }
            return Results.Bytes(stored.Data, stored.ContentType);
        });

        return app;
    }

    private static RelayConnectInfo RelayInfo(HttpRequest request, string bucket, string token)
        => new() { BaseUri = $"{request.Scheme}://{request.Host}/relay/", Bearer = token, Bucket = bucket };

    private static string? Bearer(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
    }

    /// <summary>
    /// Refuses an unknown token or bucket, and a token of another bucket; otherwise renews the
    /// client's activity.
    /// </summary>
    private static IResult? Authorize(RelayState state, HttpRequest request, string bucket)
    {
        if (state.FindToken(Bearer(request)) is not RelayState.Token token) {
            return Results.Unauthorized();
        }
        if (!state.HasBucket(bucket)) {
            return Results.NotFound();
        }
        if (token.Bucket != bucket) {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        state.Touch(bucket, token.Client);
        return null;
    }
}
