using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FireControl.Models;

namespace FireControl.Services;

/// <summary>
/// Results are returned as a list once the scan ends, not streamed, and cancellation goes through
/// the token.
/// </summary>
public interface IDeviceScanner
{
    /// <summary>Scans for FireTV devices on the LAN via mDNS (_androidtvremote2._tcp.local.).</summary>
    Task<IReadOnlyList<FireDevice>> ScanAsync(CancellationToken ct = default);
}
