using SydeZo.Shared.Clients.Api.Models;
using SydeZo.Shared.Serialization;

namespace SydeZo.Shared.Clients.Api;

/// <summary>
/// Posts events to the collect endpoint in batches that carry CommonProperties. A queued event
/// goes with the next immediate send, or by itself shortly after. Sending never throws to the
/// caller; a batch that fails is dropped.
/// </summary>
public static class Telemetry
{
    private const int QueuedSendDelayMilliseconds = 5_000;

    private static readonly List<object> Queue = new();

    public static object? CommonProperties { get; set; }

    public static void Send(object payload, bool sendImmediately = true)
    {
        lock (Queue) {
            Queue.Add(payload);
        }
        _ = SendQueuedAsync(sendImmediately ? 0 : QueuedSendDelayMilliseconds);
    }

    public static void SendException(Exception exception, bool serious = true, bool sendImmediately = true)
        => Send(new { Serious = serious, Event = ExceptionSerializer.ToStructuredEvent(exception) }, sendImmediately);

    private static async Task SendQueuedAsync(int delayMilliseconds)
    {
        try {
            await Task.Delay(delayMilliseconds);
            List<object> events;
            lock (Queue) {
                // An earlier send may already have taken this event.
                if (Queue.Count == 0) {
                    return;
                }
                events = new(Queue);
                Queue.Clear();
            }
            await new SydeZoApiClient().SendTelemetryAsync(new TelemetryPayload<object> {
                CommonProperties = CommonProperties,
                Events = events
            });
        }
        catch (Exception ex) {
            Console.Error.WriteLine($"Telemetry not sent: {ex.Message}");
        }
    }
}
