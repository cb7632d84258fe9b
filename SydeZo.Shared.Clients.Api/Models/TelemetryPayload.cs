namespace SydeZo.Shared.Clients.Api.Models;

/// <summary>
/// A batch of telemetry events with the properties common to all of them.
/// </summary>
public class TelemetryPayload<T>
{
    public object? CommonProperties { get; init; }

    public List<T> Events { get; init; } = new();
}
