/*
 * Talks to a Fire TV's HTTPS API on port 8080. Pairing through an on-screen PIN yields a client
 * token, and later navigation, media and text commands are posted with that token. Before each
 * command, EnsureAwakeAsync posts a wake request to port 8009 if nothing has succeeded within five
 * minutes. ValidateCertificate checks server certificates against per-host SHA-256 pins in
 * _certPins and pins a host's first certificate. Callers load and read these pins through
 * SetCertPins and GetCertPins. Connection and certificate failures come back as null responses or
 * (false, message) results rather than exceptions.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FireControl.Services;

/// <summary>
/// HTTP-Client für die interne Fire-TV-Remote-API (Port 8080 HTTPS) inkl. Trust-on-First-Use
/// per Zertifikats-Pinning (kein InsecureIgnoreCert) und Defensive-Mode-Handling (Wake nur
/// einmal alle 5 Minuten, nie bei jedem Befehl).
/// </summary>
public sealed class FireTvRestClient
{
    private const string ApiKey = "YOUR_API_KEY";
    private const int WakePort = 8009;
    private const int ApiPort = 8080;
    private static readonly TimeSpan WakeInterval = TimeSpan.FromMinutes(5);

    private readonly HttpClient _http;
    private readonly Dictionary<string, string> _certPins = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _pinLock = new();
    /// <summary>
    /// UTC time of the last wake or accepted command. MinValue forces a wake before the next
    /// command.
    /// </summary>
    private DateTime _lastCommand = DateTime.MinValue;

    public string? Token { get; private set; }

    public FireTvRestClient()
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = ValidateCertificate,
        };
        // The pin callback sits on the handler, so it applies to every HTTPS request this client
        // makes. The 10-second timeout also covers the plain-HTTP wake post.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public void SetToken(string? token)
    {
        Token = token;
        _lastCommand = DateTime.MinValue; // bei neuem Token direkt einmal wecken
    }

    public void SetCertPins(IReadOnlyDictionary<string, string>? pins)
    {
        lock (_pinLock)
        {
            // Replaces the whole pin set. Pins learnt at runtime that are missing from the passed
            // dictionary are lost.
            _certPins.Clear();
            if (pins is not null)
                foreach (var (host, hash) in pins)
                    _certPins[host] = hash;
        }
    }

    public IReadOnlyDictionary<string, string> GetCertPins()
    {
        // Returns a copy taken under the lock, so a caller can persist it while
        // ValidateCertificate keeps adding pins.
        lock (_pinLock)
            return new Dictionary<string, string>(_certPins);
    }

    public bool IsWakingAllowed => true;

    /// <summary>
    /// Prueft, ob der Fire TV auf 8080/HTTPS antwortet — ohne Token und ohne Wake. Als erreichbar
    /// gilt OK oder eine der Client-Fehlerantworten 400, 401, 403, 404 und 405.
    /// </summary>
    public async Task<bool> IsReachableAsync(string ip)
    {
        try
        {
            using var response = await _http.GetAsync($"https://{ip}:{ApiPort}/");
            // Any other status, such as 500, or any exception counts as unreachable.
            return response.StatusCode is HttpStatusCode.OK
                   or HttpStatusCode.BadRequest or HttpStatusCode.NotFound
                   or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                   or HttpStatusCode.MethodNotAllowed;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Translates KeyCodeMapper codes into action names for SendNavigationAsync. For example, 23
    /// (DpadCenter) gives "select", while the media, volume and Info codes give null.
    /// </summary>
    public static string? NavigationActionForKeyCode(int keyCode) => keyCode switch
    {
        KeyCodeMapper.DpadUp => "dpad_up",
        KeyCodeMapper.DpadDown => "dpad_down",
        KeyCodeMapper.DpadLeft => "dpad_left",
        KeyCodeMapper.DpadRight => "dpad_right",
        KeyCodeMapper.DpadCenter => "select",
        KeyCodeMapper.Home => "home",
        KeyCodeMapper.Back => "back",
        KeyCodeMapper.Menu => "menu",
        _ => null,
    };

    // --- Wake (HTTP-POST mit leerem Body) ----------

    public async Task<bool> WakeAsync(string ip)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://{ip}:{WakePort}/apps/FireTVRemote");
            request.Headers.TryAddWithoutValidation("User-Agent", "okhttp/4.10.0");
            request.Content = new StringContent(string.Empty, Encoding.UTF8, "text/plain");
            using var response = await _http.SendAsync(request);
            // Any HTTP response counts as success, whatever its status. Only an exception, such as
            // a timeout or a refused connection, gives false.
            return true;
        }
        catch
        {
            return false; // fire-and-forget: Wake-Erfolg ist nicht verifizierbar
        }
    }

    // --- Pairing ------------------------------------------------------------

    public async Task<bool> RequestPinAsync(string ip, string friendlyName)
    {
        // Sent without the client token. True only for a 200 reply.
        using var response = await TryPostAsync(ip, "/v1/FireTV/pin/display",
            new { friendlyName }, includeToken: false);
        return response?.StatusCode == HttpStatusCode.OK;
    }

    /// <summary>Verifiziert den PIN; liefert bei Erfolg den Client-Token, sonst null.</summary>
    public async Task<string?> VerifyPinAsync(string ip, string pin)
    {
        using var response = await TryPostAsync(ip, "/v1/FireTV/pin/verify", new { pin }, includeToken: false);
        if (response is null || response.StatusCode != HttpStatusCode.OK)
            return null;

        var body = await response.Content.ReadAsStringAsync();
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The token is read from the string property "description" of the JSON reply. A
            // missing or non-string property, or a body that is not JSON, returns null and leaves
            // Token as it was.
            if (doc.RootElement.TryGetProperty("description", out var descEl) && descEl.ValueKind == JsonValueKind.String)
            {
                Token = descEl.GetString();
                // Reset so the first command after pairing wakes the device.
                _lastCommand = DateTime.MinValue;
                return Token;
            }
        }
        catch (JsonException)
        {
            // Body ist kein JSON — Fehlerfall unten
        }
        return null;
    }

    // --- Commands -----------------------------------------------------------

    /// <summary>D-Pad-/Navigationsbefehl (Aktionsnamen siehe NavigationActionForKeyCode).</summary>
    public async Task<(bool Ok, string Message)> SendNavigationAsync(string ip, string action)
    {
        return await SendCommandAsync(ip, $"/v1/FireTV?action={action}", new { data = "keyDownUp" });
    }

    /// <summary>
    /// Media-Befehl. Bei "scan" mit Richtung wird die Richtung im Payload mitgesendet.
    /// </summary>
    public async Task<(bool Ok, string Message)> SendMediaAsync(string ip, string action, string? direction = null)
    {
        object? data = null;
        var uri = $"/v1/media?action={action}";
        // Only "scan" with a direction gets a body: the direction as type, with the key event
        // nested under data. Every other media action is posted with no body.
        if (action == "scan" && direction is not null)
        {
            data = new { type = direction, data = new { data = "keyDownUp" } };
            uri = "/v1/media?action=scan";
        }

        return await SendCommandAsync(ip, uri, data);
    }

    public async Task<(bool Ok, string Message)> SendTextAsync(string ip, string text)
    {
        var (ok, msg) = await SendCommandAsync(ip, "/v1/FireTV/text", new { text });
        // Retries on the keyboard endpoint only when the failure message contains "404", which
        // matches SendCommandAsync's "HTTP 404". Token and authorization failures are not retried.
        if (!ok && msg.Contains("404", StringComparison.Ordinal))
            (ok, msg) = await SendCommandAsync(ip, "/v1/FireTV/keyboard", new { text });
        return (ok, msg);
    }

    // --- Interna --------------------------------------------------------------

    private async Task EnsureAwakeAsync(string ip)
    {
        // Example: with the last success 4 minutes ago, this returns without waking. At 6 minutes,
        // or after a reset to MinValue, it posts a wake, waits 500 ms and restarts the window. A
        // failed wake leaves the timestamp unchanged, so the next command tries to wake again.
        if (_lastCommand != DateTime.MinValue && DateTime.UtcNow - _lastCommand <= WakeInterval)
            return;

        if (await WakeAsync(ip))
        {
            await Task.Delay(500);
            _lastCommand = DateTime.UtcNow;
        }
    }

    private async Task<(bool Ok, string Message)> SendCommandAsync(string ip, string uri, object? payload)
    {
        if (Token is null)
            return (false, "Kein Zugriffs-Token. Bitte zuerst verbinden (PIN am Fire TV).");

        await EnsureAwakeAsync(ip);

        using var response = await TryPostAsync(ip, uri, payload, includeToken: true);
        if (response is null)
            return (false, "Keine Antwort vom Fire TV.");

        // Both 200 and 500 are reported as "OK" and restart the five-minute wake window.
        if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.InternalServerError)
        {
            _lastCommand = DateTime.UtcNow;
            return (true, "OK");
        }

        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Clearing Token makes every later command stop at the token check until SetToken or
            // VerifyPinAsync supplies a new one.
            Token = null; // geaenderte Autorisierung → Token ungueltig, neues Pairing noetig
            return (false, "AUTHORIZATION_REQUIRED");
        }

        // Any other status is reported as "HTTP " plus its number, for example "HTTP 404".
        return (false, $"HTTP {(int)response.StatusCode}");
    }

    /// <summary>Sendet eine POST-Anfrage; null bei Verbindungs- oder Zertifikatsfehler.</summary>
    private async Task<HttpResponseMessage?> TryPostAsync(string ip, string uri, object? payload, bool includeToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"https://{ip}:{ApiPort}{uri}");
            ApplyHeaders(request.Headers, includeToken);
            if (payload is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The request is disposed here; the returned response belongs to the caller, which
            // disposes it with using.
            return await _http.SendAsync(request);
        }
        catch
        {
            // Pin-Mismatch, DNS-/Verbindungsfehler o.ae.
            return null;
        }
    }

    private void ApplyHeaders(System.Net.Http.Headers.HttpRequestHeaders headers, bool includeToken)
    {
        headers.TryAddWithoutValidation("X-Api-Key", ApiKey);
        headers.TryAddWithoutValidation("User-Agent", "okhttp/4.10.0");
        if (includeToken && Token is not null)
            headers.TryAddWithoutValidation("X-Client-Token", Token);
    }

    /// <summary>
    /// Only the pin decides: the chain and sslPolicyErrors are not consulted, so a self-signed TV
    /// certificate is accepted once pinned.
    /// </summary>
    private bool ValidateCertificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        if (certificate is null || request.RequestUri is null)
            return false;

        var host = request.RequestUri.Host;
        var hash = certificate.GetCertHashString(HashAlgorithmName.SHA256);

        lock (_pinLock)
        {
            // If a pin exists for this host (the IP from the URI), the hash must match it,
            // ignoring case. A mismatch fails the handshake, the send throws, and TryPostAsync
            // returns null.
            if (_certPins.TryGetValue(host, out var pinned))
                return string.Equals(pinned, hash, StringComparison.OrdinalIgnoreCase);

            // The new pin lives only in memory; it is persisted only if a caller reads GetCertPins
            // and stores the result.
            _certPins[host] = hash; // erste Verbindung: Zertifikat anpinnen (Trust-on-First-Use)
            return true;
        }
    }
}
