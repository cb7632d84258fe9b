// Stand-in for the web viewer, and the shared client library's example: it joins a whiteboard by
// its code and prints each preview frame that the camera puts to the relay.
//   SYDEZO_API_URL=http://127.0.0.1:5080/ dotnet run --project stubs/Viewer -- 123456789
using SydeZo.Shared.Clients.Api;
using SydeZo.Shared.Clients.Relay;

if (args.Length != 1) {
    Console.Error.WriteLine("usage: SydeZo.Stubs.Viewer <code>");
    return 2;
}

try {
    var connect = await new SydeZoApiClient().ViewerConnectCodeAsync(args[0].Replace("-", ""));
    var relay = new RelayClient(new Uri(connect.Relay.BaseUri), connect.Relay.Bearer);
    var ended = new TaskCompletionSource();
    relay.SubscribeObject(connect.Relay.Bucket, "l", frame => {
        if (frame == null) {
            Console.WriteLine("The whiteboard can no longer be read.");
            ended.TrySetResult();
            return;
        }
        Console.WriteLine($"frame: {frame.Value.Length} bytes, " +
            string.Join(", ", frame.Headers.OrderBy(h => h.Key).Select(h => $"{h.Key}={h.Value}")));
    });
    Console.WriteLine($"Watching whiteboard {args[0]}; Ctrl+C stops.");
    await ended.Task;
    return 0;
}
catch (Exception ex) {
    Console.Error.WriteLine($"Error: {ex.GetType().Name}: {ex.Message}");
    return 1;
}
