using System;

namespace FireControl.Models;

public enum ConnectionMode
{
    /// <summary>FireTV "Remote Control" companion protocol (TCP 6466/6467).</summary>
    WifiRemote,
    /// <summary>Standard ADB over network (TCP 5555) via bundled adb.exe.</summary>
    Adb,
}

/// <summary>A discovered or manually-entered FireTV device.</summary>
public class FireDevice
{
    /// <summary>
    /// A fresh random identifier is generated per instance unless deserialization overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Unnamed device";
    public string Host { get; set; } = "";
    /// <summary>Remote-control TCP port (default 6466) or ADB port (default 5555).</summary>
    public int Port { get; set; } = 6466;
    /// <summary>
    /// The default port 6466 matches this default mode; switching to Adb does not change the port.
    /// </summary>
    public ConnectionMode Mode { get; set; } = ConnectionMode.WifiRemote;
    /// <summary>Cert SHA-256 fingerprint pinned after pairing (TLS 'client_id'); Wifi-Remote mode only.</summary>
    public string? PinnedCertFingerprint { get; set; }
    /// <summary>
    /// Only the host and port range are checked; the host is not resolved or validated.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && Port is > 0 and <= 65535;
}
