// Stand-in for the Android phone: starts the app and takes the user's touches as typed commands.
//   SYDEZO_API_URL=http://127.0.0.1:5080/ dotnet run --project stubs/Phone
using SydeZo.Stubs.Phone;

var phone = await Phone.StartAsync(Console.Out);
Console.WriteLine("Commands: tap <button>, toggle <switch's label>, pick <item>, back, home, quit");
using var refresh = new Timer(_ => phone.RefreshAsync().Wait(), null, 0, 200);

while (Console.ReadLine() is string line) {
    if (line.Trim() == "") {
        continue;
    }
    var command = line.Trim().Split(' ', 2);
    var argument = command.Length > 1 ? command[1].Trim() : "";
    var done = command[0] switch {
        "tap" => await phone.TapAsync(argument),
        "toggle" => await phone.ToggleAsync(argument),
        "pick" => await phone.PickAsync(argument),
        "back" => await phone.BackAsync(),
        "home" => await phone.HomeAsync(),
        "quit" => null,
        _ => (bool?)false
    };
    if (done == null) {
        break;
    }
    if (done == false) {
        Console.WriteLine($"(nothing to {line.Trim()} on this page)");
    }
}
