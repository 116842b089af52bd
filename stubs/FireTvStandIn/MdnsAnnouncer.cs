// Part of the stand-in Fire TV: announces the TV over mDNS as a Fire TV does (the WiFi remote
// service with its name, ADB on 5555 and ADB TLS pairing on 37000), at the TV's address.
using System.Net;
using Makaretu.Dns;

namespace FireTvStandIn;

public sealed class MdnsAnnouncer : IDisposable
{
    private readonly MulticastService _mdns = new();
    private readonly ServiceDiscovery _discovery;

    public MdnsAnnouncer(string name, string address)
    {
        _discovery = new ServiceDiscovery(_mdns);
        var addresses = new[] { IPAddress.Parse(address) };
        var wplay = new ServiceProfile(name, "_amzn-wplay._tcp", 8009, addresses);
        wplay.AddProperty("n", name);
        _discovery.Advertise(wplay);
        _discovery.Advertise(new ServiceProfile(name, "_adb._tcp", 5555, addresses));
        _discovery.Advertise(new ServiceProfile(name, "_adb-tls-pairing._tcp", 37000, addresses));
        _mdns.Start();
    }

    public void Dispose()
    {
        _discovery.Dispose();
        _mdns.Dispose();
    }
}
