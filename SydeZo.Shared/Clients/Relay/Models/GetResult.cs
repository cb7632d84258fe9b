using System.Collections.Immutable;

namespace SydeZo.Shared.Clients.Relay.Models;

/// <summary>
/// One version of a relay object: its value and the headers it was put with.
/// </summary>
public class GetResult<T>
{
    public required T Value { get; init; }

    public ImmutableDictionary<string, string> Headers { get; init; } = ImmutableDictionary<string, string>.Empty;
}
