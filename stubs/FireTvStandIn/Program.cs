// Stand-in Fire TV for trying FireControl without a TV: a plain stand-in of the device, not a
// rebuild. It serves the TV's REST remote API (HTTPS 8080, wake on HTTP 8009), the adb server on
// 5037 that the TV is attached to, and the TV's mDNS announcements, all at one address.
// Usage: FireTvStandIn [--pin 1234] [--code 123456] [--name "Fire TV Stand-in"] [--address 127.0.0.1]
using FireTvStandIn;

string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var name = Option("--name", "Fire TV Stand-in");
var address = Option("--address", "127.0.0.1");
await using var tv = new StandInTv(Option("--pin", "1234"), Option("--code", "123456"), address);
await tv.StartAsync();
using var announcer = new MdnsAnnouncer(name, address);
Console.WriteLine($"{name} at {address}: REST 8080/8009, adb server 5037, mDNS. Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
