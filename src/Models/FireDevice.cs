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
public sealed class FireDevice
{
    public required string IpAddress { get; init; }
    public required int Port { get; init; }
    public string? HostName { get; init; }
    public bool HasTlsPairing { get; set; }

    /// <summary>
    /// This is the device's ip:port, the same form AdbService matches against device serials.
    /// </summary>
    public string ViewId => $"{IpAddress}:{Port}";

    public string DisplayName =>
        string.IsNullOrWhiteSpace(HostName) ? IpAddress : $"{HostName}  ({IpAddress})";

    /// <summary>
    /// The leading space allows the hint to be appended directly after the name.
    /// </summary>
    public string PairingHint =>
        HasTlsPairing ? " (TLS-Pairing nötig)" : string.Empty;

    /// <summary>
    /// A fresh random identifier is generated per instance unless deserialization overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Unnamed device";
    public string Host { get; set; } = "";
    public ConnectionMode Mode { get; set; } = ConnectionMode.WifiRemote;
    /// <summary>Cert SHA-256 fingerprint pinned after pairing (TLS 'client_id'); Wifi-Remote mode only.</summary>
    public string? PinnedCertFingerprint { get; set; }
    /// <summary>
    /// Only the host and port range are checked; the host is not resolved or validated.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && Port is > 0 and <= 65535;
}
