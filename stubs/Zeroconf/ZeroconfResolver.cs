// Replacement for the Zeroconf package, which no registry here serves. It holds only what
// FireControl's MdnsDeviceScanner calls and hands mDNS itself on to Makaretu.Dns.Multicast.
using System.Diagnostics;
using Makaretu.Dns;

namespace Zeroconf;

public interface IZeroconfHost
{
    IReadOnlyList<string> IPAddresses { get; }
    string DisplayName { get; }
    /// <summary>Keyed by the full service name that was asked for, e.g. "_adb._tcp.local.".</summary>
    IReadOnlyDictionary<string, IService> Services { get; }
}

public interface IService
{
    int Port { get; }
    /// <summary>The TXT records, one key/value dictionary each.</summary>
    IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
}

public static class ZeroconfResolver
{
    private sealed record Host(IReadOnlyList<string> IPAddresses, string DisplayName,
        IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;

    private sealed record Service(int Port, IReadOnlyList<IReadOnlyDictionary<string, string>> Properties) : IService;

    /// <summary>
    /// Sends the PTR query for the service (once more for each retry) and gathers the answers
    /// that arrive within scanTime, grouped by the host that the SRV records name.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime,
        int retries = 2, int retryDelayMilliseconds = 2000, CancellationToken cancellationToken = default)
    {
        var records = new List<ResourceRecord>();
        using var mdns = new MulticastService();
        mdns.AnswerReceived += (_, e) =>
        {
            lock (records)
                records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
        };
        mdns.Start();

        var clock = Stopwatch.StartNew();
        var service = new DomainName(protocol.TrimEnd('.'));
        for (var i = 0; i <= retries && clock.Elapsed < scanTime; i++)
        {
            mdns.SendQuery(service, type: DnsType.PTR);
            await Task.Delay(retryDelayMilliseconds, cancellationToken);
        }
        if (clock.Elapsed < scanTime)
            await Task.Delay(scanTime - clock.Elapsed, cancellationToken);
        mdns.Stop();

        ResourceRecord[] all;
        lock (records)
            all = records.ToArray();

        var hosts = new Dictionary<DomainName, Host>();
        foreach (var instance in all.OfType<PTRRecord>().Where(p => p.Name == service).Select(p => p.DomainName).Distinct())
        {
            var srv = all.OfType<SRVRecord>().FirstOrDefault(s => s.Name == instance);
            if (srv is null || hosts.ContainsKey(srv.Target))
                continue;

            var txt = all.OfType<TXTRecord>().Where(t => t.Name == instance)
                .Select(t => (IReadOnlyDictionary<string, string>)t.Strings
                    .Select(s => s.Split('=', 2))
                    .GroupBy(kv => kv[0])
                    .ToDictionary(g => g.Key, g => g.First().ElementAtOrDefault(1) ?? string.Empty))
                .ToList();
            var addresses = all.OfType<AddressRecord>().Where(a => a.Name == srv.Target)
                .Select(a => a.Address.ToString()).Distinct().ToList();

            hosts[srv.Target] = new Host(addresses, instance.Labels[0],
                new Dictionary<string, IService> { [protocol] = new Service(srv.Port, txt) });
        }
        return hosts.Values.ToList();
    }
}
