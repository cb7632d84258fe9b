namespace SydeZo.Shared.Clients.Relay.Models;

/// <summary>
/// The relay's own "$status" object of a bucket: when it last changed and the clients using it.
/// </summary>
public class BucketStatus
{
    public DateTime LastUpdate { get; set; }

    public List<BucketClient> Clients { get; set; } = new();
}

/// <summary>
/// A client of a bucket, named "camera:&lt;id&gt;" or "viewer:&lt;id&gt;".
/// </summary>
public class BucketClient
{
    public string? Id { get; set; }

    public DateTime LastActivity { get; set; }
}
