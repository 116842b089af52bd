/*
 * Finds devices on the local network by mDNS, querying four service types one after another.
 * Results are merged by IPv4 address into FireDevice entries and sorted by address. The first
 * service that reports an address fixes that device's port and name. Later services only set
 * HasTlsPairing, and only when the pairing service reports the same address. Cancellation ends the
 * whole scan, while any other error from one service's query is swallowed so the remaining
 * services still run.
 */
using System.Net;
using System.Net.Sockets;
using FireControl.Models;
using Zeroconf;

namespace FireControl.Services;

public sealed class MdnsDeviceScanner : IDeviceScanner
{
    private const string AmznWplayService = "_amzn-wplay._tcp.local.";
    private const int WifiRemoteDiscoveryPort = 8009;
    private const string AdbService = "_adb._tcp.local.";
    private const string AdbTlsConnectService = "_adb-tls-connect._tcp.local.";
    private const string AdbTlsPairingService = "_adb-tls-pairing._tcp.local.";

    // Reihenfolge bestimmt, welcher Dienst den Port eines Geraets festlegt (erster Treffer gewinnt).
    private static readonly string[] Services =
    {
        AmznWplayService,
        AdbService,
        AdbTlsConnectService,
        AdbTlsPairingService,
    };

    public async Task<IReadOnlyList<FireDevice>> ScanAsync(CancellationToken ct = default)
    {
        var devices = new Dictionary<string, FireDevice>(StringComparer.OrdinalIgnoreCase);

        foreach (var service in Services)
        {
            try
            {
                // Each query listens for 3 seconds, retrying up to 5 times with a 20 ms gap.
                var results = await ZeroconfResolver.ResolveAsync(
                    service,
                    TimeSpan.FromSeconds(3),
                    retries: 5,
                    retryDelayMilliseconds: 20,
                    cancellationToken: ct);

                foreach (var host in results)
                {
                    foreach (var ipText in host.IPAddresses)
                    {
                        // Addresses that fail to parse and any that are not IPv4 (such as IPv6)
                        // are skipped.
                        if (!IPAddress.TryParse(ipText, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        var match = FindService(host, service);
                        // wplay-Discovery und ADB-Netzwerk sind getrennte Dienste — den Wake-Dienst
                        // nie an 5555 koppeln.
                        var port = service == AmznWplayService
                            ? WifiRemoteDiscoveryPort
                            : match?.Port ?? 5555;
                        // Falls back to the host's display name when no non-blank n= value is
                        // announced.
                        var name = FriendlyName(host, match) ?? host.DisplayName;

                        // Addresses are keyed by their text, ignoring case. An existing entry
                        // keeps its port and name; only the pairing flag can still change.
                        if (devices.TryGetValue(ipText, out var existing))
                        {
                            if (service == AdbTlsPairingService)
                                existing.HasTlsPairing = true;
                            continue;
                        }

                        devices[ipText] = new FireDevice
                        {
                            IpAddress = ipText,
                            Port = port,
                            HostName = name,
                            HasTlsPairing = service == AdbTlsPairingService,
                        };
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Ein Resolver-Fehler auf einem Service soll den Scan der anderen nicht unterbrechen.
            }
        }

        return devices.Values.OrderBy(d => d.IpAddress).ToList();
    }

    /// <summary>Bevorzugt den angefragten Service, sonst den ersten beliebigen.</summary>
    private static IService? FindService(IZeroconfHost host, string service)
        => host.Services.TryGetValue(service, out var direct) ? direct : host.Services.Values.FirstOrDefault();

    /// <summary>
    /// Geraetename aus dem TXT-Record `n=` des Service.
    /// </summary>
    private static string? FriendlyName(IZeroconfHost host, IService? svc)
    {
        // Flattens all TXT property sets of the service and takes the first value whose key is
        // "n", ignoring case. The value is trimmed, and null is returned if there is no service or
        // no such key.
        var announced = svc?.Properties
            .SelectMany(p => p)
            .Where(kv => string.Equals(kv.Key, "n", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value)
            .FirstOrDefault();

        return string.IsNullOrWhiteSpace(announced) ? null : announced.Trim();
    }
}
