namespace FireControl.Models;

/// <summary>Persistente Einstellungen (Token, letzte Verbindung, Zertifikatspins).</summary>
public sealed class AppSettings
{
    public string? LastIpAddress { get; set; }

    /// <summary>ConnectionMode als String.</summary>
    public string? LastMode { get; set; }

    public string? ClientToken { get; set; }

    /// <summary>IP, zu der der Token gehört — verhindert einen Token-Mismatch nach IP-Wechsel.</summary>
    public string? TokenIpAddress { get; set; }

    /// <summary>TOFU-Pinning: pro IP der SHA256-Hash des TV-API-Zertifikats.</summary>
    public Dictionary<string, string> PinnedCerts { get; set; } = new();
}
