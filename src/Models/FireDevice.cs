namespace FireControl.Models;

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
}
