/*
 * Drives a remote-control window for Fire TV devices in two modes: an ADB path that connects,
 * pairs and sends key and text events through IAdbService, and a WiFi Remote path that talks to
 * the device through FireTvRestClient using a token issued after a PIN check. Commands resolve a
 * target IP from the selected scanned device or the typed address, then branch on ConnectionMode.
 * Network steps run inside RunSafeAsync, which counts running operations to drive IsBusy and turns
 * exceptions into Status text and a bounded Log. The REST token belongs to the IP that issued it
 * and is dropped before use on any other IP. Settings, token and certificate pins are loaded in
 * the constructor and saved after each successful connect.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireControl.Models;
using FireControl.Services;

namespace FireControl.ViewModels;

/// <summary>
/// Hauptlogik: Geräte suchen, verbinden (mit optionalem TLS-Pairing), Eingaben senden.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// ConnectPort is used for ADB connect, online check, disconnect, key and text events; PairPort
    /// is used only by the pairing call in PairAndConnectAsync.
    /// </summary>
    private const int ConnectPort = 5555;
    private const int PairPort = 37000;
    /// <summary>
    /// RunSafeAsync removes the oldest entries once Log grows past this count, so the log holds at
    /// most 200 error lines.
    /// </summary>
    private const int MaxLogEntries = 200;
    private static readonly TimeSpan MinSendInterval = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// IsAdbService is used only in ADB mode and FireTvRestClient only in WiFi Remote mode, apart
    /// from the token and pins restored in the constructor.
    /// </summary>
    private readonly IAdbService _adb;
    private readonly IDeviceScanner _scanner;
    private readonly FireTvRestClient _rest;
    /// <summary>
    /// Starting at DateTime.MinValue makes the first key send always pass AllowSend.
    /// </summary>
    private DateTime _lastSend = DateTime.MinValue;
    /// <summary>
    /// Counts RunSafeAsync calls still in progress, so overlapping operations keep IsBusy true
    /// until the last one ends.
    /// </summary>
    private int _runningOperations;

    // IP-Adresse des Fire TV, zu dem der aktuelle Client-Token gehört.
    // Der Token wird nur an diese IP gesendet.
    private string? _tokenIpAddress;

    /// <summary>
    /// A non-blank value also clears SelectedDevice through OnIpAddressChanged, so a typed address
    /// takes over from a scanned device in ResolveTargetIp.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand), nameof(PairAndConnectCommand))]
    private string ipAddress = string.Empty;

    /// <summary>
    /// Holds the 6-digit ADB pairing code or the 4-digit WiFi PIN, depending on the mode; it is
    /// cleared after a failed ADB pairing and after each completed PIN verification call.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PairAndConnectCommand))]
    private string pairCode = string.Empty;

    [ObservableProperty]
    private string textToSend = string.Empty;

    /// <summary>
    /// Set only by RunSafeAsync and read by CanConnect, CanPair and CanDisconnect.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand), nameof(PairAndConnectCommand),
        nameof(DisconnectCommand), nameof(ScanDevicesCommand))]
    private bool isBusy;

    /// <summary>
    /// Set true by successful connect, pair or PIN verification; cleared by disconnect and by
    /// ApplyRestResult when the REST reply is AUTHORIZATION_REQUIRED.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    private bool isConnected;

    /// <summary>
    /// When its IpAddress is non-blank, this device takes precedence over the typed IpAddress as
    /// the send target.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand), nameof(PairAndConnectCommand))]
    private FireDevice? selectedDevice;

    [ObservableProperty]
    private string status = "Bereit. Geräte scannen oder IP-Adresse manuell eingeben.";

    [ObservableProperty]
    private string adbStatus = "ADB wird bei Bedarf gestartet (nur ADB-Modus).";

    /// <summary>
    /// Switching to Adb also starts the ADB server through OnConnectionModeChanged; SaveSettings
    /// stores the mode by enum name as LastMode.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsWifiMode), nameof(IsAdbMode), nameof(PairLabel),
        nameof(PairButtonContent), nameof(PairBoxToolTip), nameof(IsVolumeInfoEnabled),
        nameof(ModeHint))]
    private ConnectionMode connectionMode = ConnectionMode.WifiRemote;

    public ObservableCollection<ModeOption> ModeOptions { get; } = new()
    {
        new ModeOption("WiFi Remote (ohne ADB / Entwicklermodus)", ConnectionMode.WifiRemote),
        new ModeOption("ADB (Entwicklermodus)", ConnectionMode.Adb)
    };

    public ObservableCollection<FireDevice> Devices { get; } = new();

    public ObservableCollection<string> Log { get; } = new();

    /// <summary>Gesendete Tastencodes für die On-Screen-Fernbedienung.</summary>
    public event Action<int>? KeyPressed;

    public bool IsWifiMode => ConnectionMode == ConnectionMode.WifiRemote;
    public bool IsAdbMode => ConnectionMode == ConnectionMode.Adb;
    /// <summary>
    /// Tied to ADB mode because IsWifiBlockedKey refuses volume and info keys on the WiFi path.
    /// </summary>
    public bool IsVolumeInfoEnabled => IsAdbMode;

    public string PairLabel => IsWifiMode
        ? "PIN (4-stellig, wird am Fernseher angezeigt):"
        : "Pairing (Fire OS 8+):";

    public string PairButtonContent => IsWifiMode ? "PIN bestätigen & verbinden" : "Pair & Verbinden";

    public string PairBoxToolTip => IsWifiMode
        ? "4-stelliger Code, der nach dem Verbinden am Fire TV angezeigt wird"
        : "6-stelliger Code aus: Mein Fire TV > Entwickleroptionen > ADB-Debugging";

    public string ModeHint => IsWifiMode
        ? "WiFi Remote: Steuerung über die native Fire-TV-Schnittstelle (Port 8009/8080) - kein ADB und kein Entwicklermodus nötig. Nach \"Verbinden\" erscheint am TV ein 4-stelliger PIN zur Bestätigung. Lautstärke- und Info-Tasten unterstützt diese Schnittstelle nicht (am TV/AVR regeln bzw. ADB-Modus wählen)."
        : "ADB-Modus: Tastatur Pfeiltasten / Enter / Esc / Pos1 als Fernbedienung. PC-Texteingabe über das Textfeld (Enter = Senden). Erfordert ADB-Debugging bzw. den 6-stelligen Pairing-Code.";

    /// <summary>
    /// Restores the last IP and mode, and restores the saved token only when it was issued by that
    /// same IP (compared case-insensitively), so a token is never attached to another device's
    /// address. Certificate pins are restored whether or not the token matches.
    /// </summary>
    public MainViewModel(IAdbService adb, IDeviceScanner scanner, FireTvRestClient rest)
    {
        // The services must be assigned before any property is set, because setting ConnectionMode
        // to Adb below already runs StartAdbIfNeededAsync through _adb.
        _adb = adb;
        _scanner = scanner;
        _rest = rest;

        var settings = SettingsStore.Load();
        IpAddress = settings.LastIpAddress;
        if (string.Equals(settings.LastMode, nameof(ConnectionMode.Adb), StringComparison.OrdinalIgnoreCase))
        {
            ConnectionMode = ConnectionMode.Adb;
        }

        // Gespeicherten Token und TLS-Zertifikats-Pin der zuletzt genutzten IP laden.
        if (!string.IsNullOrEmpty(settings.ClientToken) &&
            string.Equals(settings.TokenIpAddress, settings.LastIpAddress, StringComparison.OrdinalIgnoreCase))
        {
            _rest.SetToken(settings.ClientToken);
            _tokenIpAddress = settings.TokenIpAddress;
        }
        // All saved pins are handed over, not only the entry for the last IP.
        _rest.SetCertPins(settings.PinnedCerts);
    }

    partial void OnIpAddressChanged(string value)
    {
        // A blank value keeps the current selection, so emptying the text box does not lose the
        // chosen scanned device.
        if (!string.IsNullOrWhiteSpace(value))
        {
            SelectedDevice = null;
        }
    }

    partial void OnConnectionModeChanged(ConnectionMode value)
    {
        if (value == ConnectionMode.Adb)
        {
            // Started without awaiting; failures are caught inside RunSafeAsync and shown in
            // Status.
            _ = StartAdbIfNeededAsync();
        }
    }

    // -------- ADB --------

    private async Task StartAdbIfNeededAsync()
    {
        await RunSafeAsync("ADB-Start", async () =>
        {
            await _adb.StartAsync();
            AdbStatus = _adb.AdbPath == null
                ? "ADB-Server nicht verfügbar: adb.exe nicht gefunden."
                : $"ADB-Server aktiv ({Path.GetFileName(_adb.AdbPath)}).";
        });
    }

    /// <summary>
    /// Sendet eine Taste - auch vom globalen Tastatur-Hook (UI-Thread).
    /// </summary>
    public void SendKey(int keyCode)
    {
        // BeginInvoke queues the command on the UI dispatcher and returns at once, so the caller
        // is not blocked by the send and the properties and collections are changed only on the UI
        // thread.
        Application.Current.Dispatcher.BeginInvoke(() => SendKeyCommand.Execute(keyCode));
    }

    /// <summary>
    /// Used only by CanConnect; PairAndConnect is enabled without a target and validates the
    /// address itself.
    /// </summary>
    private bool HasTarget => !string.IsNullOrWhiteSpace(SelectedDevice?.IpAddress) ||
                              !string.IsNullOrWhiteSpace(IpAddress);

    private string? ResolveTargetIp()
    {
        return string.IsNullOrWhiteSpace(SelectedDevice?.IpAddress)
            ? IpAddress
            : SelectedDevice.IpAddress;
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        var ip = ResolveTargetIp();
        if (ip == null || !IsValidIpv4(ip))
        {
            Status = "Bitte eine gültige IPv4-Adresse eingeben (z. B. 192.168.1.10).";
            return;
        }

        // The WiFi branch returns before RunSafeAsync because ConnectWifiAsync wraps its own
        // steps.
        if (IsWifiMode)
        {
            await ConnectWifiAsync(ip);
            return;
        }

        await RunSafeAsync("Verbinden", async () =>
        {
            Status = $"Verbinde mit {ip}:{ConnectPort} ...";
            var (connected, message) = await _adb.ConnectAsync(ip, ConnectPort);
            // An accepted ADB connect may still be unauthorized, so IsConnected also needs the
            // online check, which is skipped when connect failed; connected but offline leads to
            // the authorization hint below.
            IsConnected = connected && await _adb.IsDeviceOnlineAsync(ip, ConnectPort);

            if (IsConnected)
            {
                Status = $"Verbunden mit {ip}.";
                SaveSettings(ip);
            }
            else if (connected)
            {
                Status = $"Verbindung steht, bitte Autorisierung am Fire TV bestätigen. ({message})";
            }
            else
            {
                Status = $"Verbindung fehlgeschlagen: {message}";
                // The TLS pairing hint is appended only when no pairing code has been entered yet.
                if (string.IsNullOrWhiteSpace(PairCode))
                {
                    Status += " - Falls TLS-Pairing (Fire OS 8+) nötig ist: Paircode eingeben und 'Pair & Verbinden' verwenden.";
                }
            }
        });
    }

    private bool CanConnect() => !IsBusy && HasTarget;

    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task PairAndConnectAsync()
    {
        var ip = ResolveTargetIp();
        if (ip == null || !IsValidIpv4(ip))
        {
            Status = "Bitte eine gültige IPv4-Adresse eingeben (z. B. 192.168.1.10).";
            return;
        }

        if (IsWifiMode)
        {
            await VerifyPinAsync(ip);
            return;
        }

        // In ADB mode a code is required here; the WiFi branch above checks its own PIN in
        // VerifyPinAsync.
        if (string.IsNullOrWhiteSpace(PairCode))
        {
            Status = "Bitte den 6-stelligen Paircode eingeben (Mein Fire TV > Entwickleroptionen).";
            return;
        }

        await RunSafeAsync("Pairing", async () =>
        {
            Status = $"Pairing mit {ip}:{PairPort} ...";
            // Pairing goes to PairPort with the trimmed code, and the following connect still goes
            // to ConnectPort.
            var (paired, pairMessage) = await _adb.PairAsync(ip, PairPort, PairCode.Trim());
            if (!paired)
            {
                // A rejected code is cleared, so the next attempt needs a new code to be entered.
                PairCode = string.Empty;
                Status = $"Pairing fehlgeschlagen: {pairMessage}";
                return;
            }

            var (connected, connectMessage) = await _adb.ConnectAsync(ip, ConnectPort);
            IsConnected = connected && await _adb.IsDeviceOnlineAsync(ip, ConnectPort);

            if (IsConnected)
            {
                Status = $"Gekoppelt und verbunden mit {ip}.";
                SaveSettings(ip);
            }
            else
            {
                Status = $"Gekoppelt, aber Verbindung fehlgeschlagen: {connectMessage}";
            }
        });
    }

    private bool CanPair() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private async Task DisconnectAsync()
    {
        var ip = ResolveTargetIp();
        if (ip == null)
        {
            return;
        }

        // ADB mode calls adb to disconnect; WiFi mode only resets local state without any network
        // call and keeps the token and _tokenIpAddress so the next connect can reuse them.
        if (IsAdbMode)
        {
            await RunSafeAsync("Trennen", async () =>
            {
                await _adb.DisconnectAsync(ip, ConnectPort);
                IsConnected = false;
                Status = $"Getrennt von {ip}.";
            });
        }
        else
        {
            IsConnected = false;
            Status = WifiDisconnectedText(ip);
        }
    }

    private bool CanDisconnect() => !IsBusy;

    [RelayCommand]
    private async Task ScanDevicesAsync()
    {
        await RunSafeAsync("Scan", async () =>
        {
            // The list is emptied before scanning, so devices from an earlier scan do not remain
            // after a failed or empty scan.
            Devices.Clear();
            Status = "Suche Fire TVs im Netzwerk (mDNS) ...";
            var found = await _scanner.ScanAsync();
            foreach (var device in found)
            {
                Devices.Add(device);
            }
            Status = found.Count == 0
                ? "Keine Fire TVs gefunden. Alternativ IP-Adresse manuell eingeben."
                : $"{found.Count} Gerät(e) gefunden.";
        });
    }

    [RelayCommand]
    private async Task SendKeyAsync(int keyCode)
    {
        // The throttle runs first, so a rejected repeat changes neither Status nor raises
        // KeyPressed.
        if (!AllowSend())
        {
            return;
        }

        var ip = ResolveTargetIp();
        if (ip == null)
        {
            Status = "Bitte Gerät auswählen oder IP-Adresse eingeben.";
            return;
        }

        if (IsWifiMode)
        {
            // Lautstärke-Tasten und die Info-Taste werden über diese Schnittstelle nicht unterstützt.
            if (IsWifiBlockedKey(keyCode))
            {
                Status = "Fire-TV-REST-Schnittstelle unterstützt diese Taste nicht (Lautstärke am TV/AVR regeln; Info nur per ADB).";
                return;
            }

            await SendWifiKeyAsync(ip, keyCode);
        }
        else
        {
            await RunSafeAsync("Taste", async () =>
            {
                await _adb.SendKeyEventAsync(keyCode, ip, ConnectPort);
            });
        }

        KeyPressed?.Invoke(keyCode);
    }

    /// <summary>
    /// These three key codes have no REST equivalent; the matching UI state is IsVolumeInfoEnabled.
    /// </summary>
    private static bool IsWifiBlockedKey(int keyCode) => keyCode is KeyCodeMapper.VolumeUp or KeyCodeMapper.VolumeDown or KeyCodeMapper.Info;

    [RelayCommand]
    private async Task SendTextAsync()
    {
        if (string.IsNullOrWhiteSpace(TextToSend))
        {
            return;
        }

        var ip = ResolveTargetIp();
        if (ip == null)
        {
            Status = "Bitte Gerät auswählen oder IP-Adresse eingeben.";
            return;
        }

        // The text is copied before any await; TextToSend is cleared afterwards whatever the
        // result, and also when the token is dropped.
        var text = TextToSend;

        if (IsWifiMode)
        {
            if (DropTokenIfForeign(ip))
            {
                Status = "Token verworfen (anderes Gerät). Bitte erneut verbinden.";
                TextToSend = string.Empty;
                return;
            }

            await RunSafeAsync("Text", async () =>
            {
                var (ok, message) = await _rest.SendTextAsync(ip, text);
                // Reports the character count, e.g. "Hallo" gives "5 Zeichen gesendet."
                ApplyRestResult(ok ? $"{text.Length} Zeichen gesendet." : $"Text fehlgeschlagen: {message}");
            });
        }
        else
        {
            await RunSafeAsync("Text", async () =>
            {
                await _adb.SendTextAsync(text, ip, ConnectPort);
            });
        }

        TextToSend = string.Empty;
    }

    // -------- WiFi Remote (native Fire-TV-Schnittstelle) --------

    /// <summary>
    /// Verbindung im WiFi-Remote-Modus: prüft Erreichbarkeit, probiert vorhandenen Token,
    /// sonst PIN-Anzeige am Fire TV anfordern.
    /// </summary>
    private async Task ConnectWifiAsync(string ip)
    {
        // Token nur verwenden, wenn die IP dem Token-Besitzer entspricht.
        DropTokenIfForeign(ip);

        // The foreign-token check above runs first, so a token issued by another IP is never
        // tested against this one.
        await RunSafeAsync("Verbinden", async () =>
        {
            Status = $"Warte auf Antwort von {ip} (Port 8009/8080) ...";

            // Wake is tried only when the first reachability check fails; only when both fail does
            // the connect stop here.
            if (!await _rest.IsReachableAsync(ip) && !await _rest.WakeAsync(ip))
            {
                Status = $"{ip} nicht erreichbar. Ist der Fire TV an, im selben Netzwerk und nicht im Standby?";
                return;
            }

            // A stored token is tested by sending a real "home" navigation, so a successful test
            // also moves the TV to its home screen.
            if (_rest.Token != null)
            {
                Status = "Teste vorhandenen Zugriffs-Token ...";
                var (ok, message) = await _rest.SendNavigationAsync(ip, "home");
                if (ok)
                {
                    _tokenIpAddress = ip;
                    IsConnected = true;
                    Status = $"Verbunden mit {ip} (WiFi Remote).";
                    SaveSettings(ip);
                    return;
                }

                // A failed test falls through to requesting a new PIN, which then overwrites the
                // Status set here.
                ApplyRestResult(message);
            }

            // After the PIN request the user enters the shown PIN and runs PairAndConnect, which
            // routes to VerifyPinAsync in this mode.
            if (!await _rest.RequestPinAsync(ip, "FireControl"))
            {
                Status = $"PIN-Anzeige an {ip} fehlgeschlagen. Bitte erneut verbinden.";
                return;
            }
            Status = "PIN-Anzeige am Fire TV angefordert. Bitte den 4-stelligen PIN unten eingeben und bestätigen.";
        });
    }

    /// <summary>
    /// Prüft den am Fernseher angezeigten PIN und übernimmt bei Erfolg den Zugriffs-Token.
    /// </summary>
    private async Task VerifyPinAsync(string ip)
    {
        if (string.IsNullOrWhiteSpace(PairCode))
        {
            Status = "Bitte den 4-stelligen PIN vom Fernseher eingeben.";
            return;
        }

        var pin = PairCode.Trim();

        await RunSafeAsync("PIN", async () =>
        {
            Status = "Verifiziere PIN ...";

            var token = await _rest.VerifyPinAsync(ip, pin);

            // Cleared on both outcomes, so a retry needs the PIN entered again.
            PairCode = string.Empty;

            if (token == null)
            {
                Status = "PIN-Verifikation fehlgeschlagen. Bitte Code am Fernseher prüfen und erneut versuchen.";
                return;
            }

            // Records this IP as the owner of the token, which SaveSettings then stores with it.
            _tokenIpAddress = ip;
            IsConnected = true;
            Status = $"Verbunden mit {ip} (PIN bestätigt, Token gespeichert).";
            SaveSettings(ip);
        });
    }

    /// <summary>
    /// Tastaturtaste im WiFi-Remote-Modus auf die passende Fire-TV-Schnittstelle abbilden:
    /// Navigationstasten als Navigationsbefehl, Medientasten als Player-Befehl.
    /// Unzuordenbare Tasten werden knapp gemeldet.
    /// </summary>
    private async Task SendWifiKeyAsync(string ip, int keyCode)
    {
        // Token nur senden, wenn die IP dem Token-Besitzer entspricht.
        if (DropTokenIfForeign(ip))
        {
            Status = "Token verworfen (anderes Gerät). Bitte erneut verbinden.";
            return;
        }

        await RunSafeAsync("Taste", async () =>
        {
            // Navigation keys are tried first; otherwise PlayPause maps to "play", Rewind to
            // "scan" with "back", FastForward to "scan" with "forward", and any other key yields
            // an unsupported message without a network call.
            var (ok, message) = FireTvRestClient.NavigationActionForKeyCode(keyCode) is { } action
                ? await _rest.SendNavigationAsync(ip, action)
                : keyCode switch
                {
                    KeyCodeMapper.PlayPause => await _rest.SendMediaAsync(ip, "play", null),
                    KeyCodeMapper.Rewind => await _rest.SendMediaAsync(ip, "scan", "back"),
                    KeyCodeMapper.FastForward => await _rest.SendMediaAsync(ip, "scan", "forward"),
                    _ => (false, "Taste wird im WiFi-Remote-Modus nicht unterstützt (per ADB verfügbar).")
                };
            ApplyRestResult(ok ? "OK" : message);
        });
    }

    /// <summary>
    /// Meldung der REST-Schnittstelle verarbeiten: Bei abgelaufenem Token wird der Client
    /// in den Unverbunden-Zustand versetzt, sodass neu verbunden (neuer PIN) werden muss.
    /// </summary>
    private void ApplyRestResult(string message)
    {
        // Matches the exact text AUTHORIZATION_REQUIRED; only IsConnected is reset here, the token
        // itself is not cleared.
        if (message == "AUTHORIZATION_REQUIRED")
        {
            IsConnected = false;
            Status = "Token ungültig oder abgelaufen. Bitte erneut verbinden (neuer PIN am Fernseher).";
            return;
        }

        Status = message;
    }

    private void SaveSettings(string ip)
    {
        // TokenIpAddress is stored only while a token exists, and the pins are copied into a new
        // dictionary before saving.
        SettingsStore.Save(new AppSettings
        {
            LastIpAddress = ip,
            LastMode = IsWifiMode ? nameof(ConnectionMode.WifiRemote) : nameof(ConnectionMode.Adb),
            ClientToken = _rest.Token,
            TokenIpAddress = _rest.Token == null ? null : _tokenIpAddress,
            PinnedCerts = new Dictionary<string, string>(_rest.GetCertPins())
        });
    }

    private static string WifiDisconnectedText(string ip)
    {
        // Token bleibt für die nächste Verbindung gespeichert.
        return $"Getrennt von {ip}. Token bleibt für nächste Verbindung gespeichert.";
    }

    /// <summary>
    /// Prüft, ob der Client-Token zur angegebenen IP gehört (Token darf nur an den
    /// Fire TV gesendet werden, der ihn ausgestellt hat). Stimmt die IP nicht überein,
    /// wird der Token verworfen – der persistierte Token eines anderen Fernsehers wird
    /// nicht an die aktuell angegebene IP gesendet. Rückgabe: true, wenn der Token
    /// verworfen wurde.
    /// </summary>
    private bool DropTokenIfForeign(string ip)
    {
        if (_rest.Token != null && !string.Equals(_tokenIpAddress, ip, StringComparison.OrdinalIgnoreCase))
        {
            _rest.SetToken(null);
            _tokenIpAddress = null;
            return true;
        }
        return false;
    }

    // Mindestabstand zwischen zwei Sendevorgängen (Backstop gegen Auto-Repeat/Wiederholung).
    private bool AllowSend()
    {
        // For example, with sends at 0 ms, 100 ms and 130 ms, the one at 100 ms is rejected and
        // the one at 130 ms is accepted; a rejected send does not move _lastSend forward. Only key
        // sends go through this check.
        if (DateTime.UtcNow - _lastSend < MinSendInterval)
        {
            return false;
        }

        _lastSend = DateTime.UtcNow;
        return true;
    }

    private static bool IsValidIpv4(string ip)
    {
        // The address-family check rejects IPv6 text that TryParse would otherwise accept.
        return IPAddress.TryParse(ip, out var address) && address.AddressFamily == AddressFamily.InterNetwork;
    }

    private async Task RunSafeAsync(string operation, Func<Task> action)
    {
        // IsBusy disables connect, pair, disconnect and scan while an operation runs. The finally
        // block resets it once the last running operation ends, even when one throws.
        _runningOperations++;
        IsBusy = true;
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // Cancellation sets only a short status and is not logged.
            Status = $"{operation}: abgebrochen.";
        }
        catch (Exception ex)
        {
            // Other exceptions set Status and are logged, and the oldest entries are removed first
            // to stay within MaxLogEntries.
            Status = $"{operation}: {ex.Message}";
            Log.Add($"[{operation}] {ex.Message}");
            while (Log.Count > MaxLogEntries)
            {
                Log.RemoveAt(0);
            }
        }
        finally
        {
            // Decrements before comparing: with two operations running, the first to finish leaves
            // 1 and IsBusy stays true; the second leaves 0 and clears it.
            IsBusy = --_runningOperations > 0;
        }
    }
}
