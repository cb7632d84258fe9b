// Stand-in for the relay server's storage: buckets of versioned objects, kept in memory.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;

using SydeZo.Shared.Clients.Relay.Models;
using SydeZo.Shared.Serialization;

namespace SydeZo.Stubs.Server;

public class RelayState
{
    public const string StatusKey = "$status";
    private static readonly TimeSpan ActivityRenewal = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReadWait = TimeSpan.FromSeconds(20);

    public record Token(string Bucket, string Client);

    public record StoredObject(byte[] Data, string ContentType, ImmutableDictionary<string, string> Headers, long Version);

    private class Bucket
    {
        public readonly Dictionary<string, StoredObject> Objects = new();
        public readonly Dictionary<string, DateTime> Clients = new();
        public long Version;
        public TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly object Lock = new();
    private readonly Dictionary<string, Bucket> Buckets = new();
    private readonly Dictionary<string, string> Codes = new();
    private readonly Dictionary<string, Token> Tokens = new();

    public RelayState(string minimumVersion)
        => MinimumVersion = minimumVersion;

    public string MinimumVersion { get; set; }

    /// <summary>
    /// Every telemetry payload received, as its JSON text.
    /// </summary>
    public ConcurrentQueue<string> Telemetry { get; } = new();

    public (string Bucket, string Code) CreateBucket()
    {
        lock (Lock) {
            string bucket = Guid.NewGuid().ToString("N");
            string code;
            do {
                code = Random.Shared.Next(0, 1_000_000_000).ToString("D9");
            } while (Codes.ContainsKey(code));
            Codes[code] = bucket;
            Buckets[bucket] = new();
            return (bucket, code);
        }
    }

    public void RemoveBucket(string bucket)
    {
        lock (Lock) {
            if (Buckets.Remove(bucket, out Bucket? removed)) {
                removed.Changed.TrySetResult();
            }
        }
    }

    public string CreateToken(string bucket, string client)
    {
        lock (Lock) {
            string token = Guid.NewGuid().ToString("N");
            Tokens[token] = new(bucket, client);
            return token;
        }
    }

    public Token? FindToken(string? token)
    {
        lock (Lock) {
            return token != null ? Tokens.GetValueOrDefault(token) : null;
        }
    }

    public string? FindBucketByCode(string code)
    {
        lock (Lock) {
            return Codes.TryGetValue(code, out string? bucket) && Buckets.ContainsKey(bucket) ? bucket : null;
        }
    }

    public bool HasBucket(string bucket)
    {
        lock (Lock) {
            return Buckets.ContainsKey(bucket);
        }
    }

    public void Put(string bucket, string key, byte[] data, string contentType, ImmutableDictionary<string, string> headers)
    {
        lock (Lock) {
            if (Buckets.TryGetValue(bucket, out Bucket? found)) {
                found.Objects[key] = new(data, contentType, headers, ++found.Version);
                TaskCompletionSource changed = found.Changed;
                found.Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                changed.SetResult();
            }
        }
    }

    /// <summary>
    /// Renews a client's activity, at most once every few seconds, so that reading "$status" does
    /// not itself keep changing it.
    /// </summary>
    public void Touch(string bucket, string client)
    {
        lock (Lock) {
            if (Buckets.TryGetValue(bucket, out Bucket? found)
                && (!found.Clients.TryGetValue(client, out DateTime last) || DateTime.UtcNow - last > ActivityRenewal)) {
                SetActivity(bucket, client, DateTime.UtcNow);
            }
        }
    }

    /// <summary>
    /// Records a client's last activity and writes a new "$status" for the bucket.
    /// </summary>
    public void SetActivity(string bucket, string client, DateTime lastActivity)
    {
        lock (Lock) {
            if (!Buckets.TryGetValue(bucket, out Bucket? found)) {
                return;
            }
            found.Clients[client] = lastActivity;
            BucketStatus status = new() {
                LastUpdate = DateTime.UtcNow,
                Clients = found.Clients.Select(c => new BucketClient { Id = c.Key, LastActivity = c.Value }).ToList()
            };
            Put(bucket, StatusKey, JsonSerializer.SerializeToUtf8Bytes(status, SerializerOptions.Default), "application/json",
                ImmutableDictionary<string, string>.Empty);
        }
    }

    /// <summary>
    /// Waits a bounded time for a version newer than the caller's; null when none came, or when the
    /// bucket is gone.
    /// </summary>
    public async Task<StoredObject?> ReadAsync(string bucket, string key, long after, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(ReadWait);
        while (true) {
            Task changed;
            lock (Lock) {
                if (!Buckets.TryGetValue(bucket, out Bucket? found)) {
                    return null;
                }
                if (found.Objects.TryGetValue(key, out StoredObject? stored) && stored.Version > after) {
                    return stored;
                }
                changed = found.Changed.Task;
            }
            try {
                await changed.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) {
                return null;
            }
        }
    }
}
