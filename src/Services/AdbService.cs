/*
 * Drives a local ADB server to send remote-control input to a device over the network. StartAsync
 * runs once: it locates adb.exe, starts the server and creates a client bound to loopback port
 * 5037. Every public method calls EnsureStartedAsync first, so callers never need an explicit
 * start. Key and text commands go through SendAsync, which connects on demand when the ip:port
 * serial is not listed online, then runs an input shell command. Connect and pair outcomes come
 * back as an (Ok, Message) pair instead of exceptions.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using AdvancedSharpAdbClient;

namespace FireControl.Services;

public sealed class AdbService : IAdbService
{
    private const int AdbServerPort = 5037;

    private readonly AdbServer _server = new();
    private AdbClient? _client;
    private string? _adbPath;
    /// <summary>
    /// Set before any other work in StartAsync, so a start is attempted only once per instance,
    /// even if it fails.
    /// </summary>
    private bool _startAttempted;

    public bool IsStarted => _client is not null;

    public string? AdbPath => _adbPath;

    private async Task EnsureStartedAsync()
    {
        if (!_startAttempted)
            await StartAsync();
    }

    public async Task StartAsync()
    {
        if (_startAttempted)
            return;
        _startAttempted = true;
        _adbPath = AdbBinaryLocator.Locate();

        try
        {
            // A failure here is only traced. The client below is created either way, so a server
            // that did not start surfaces later as errors from the client calls.
            _server.StartServer(_adbPath, restartServerIfNewer: false);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"AdbServer.StartServer: {ex.Message}");
        }

        _client = new AdbClient(IPAddress.Loopback.ToString(), AdbServerPort);
        await Task.CompletedTask;
    }

    private AdbClient Client => _client ?? throw new InvalidOperationException("ADB-Server wurde nicht gestartet (adb.exe nicht gefunden).");

    public async Task<(bool Ok, string Message)> ConnectAsync(string ip, int port)
    {
        await EnsureStartedAsync();
        try
        {
            var result = await Client.ConnectAsync(ip, port);
            // Success is judged from the server's reply text, because ConnectAsync returns a
            // message and not a status. A device the server already holds counts as connected.
            var ok = result.StartsWith("connected", StringComparison.OrdinalIgnoreCase)
                     || result.StartsWith("already connected", StringComparison.OrdinalIgnoreCase);
            return (ok, result);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Android-11-TLS-Wireless-Debugging: Pairing mit 6-stelligem Code am Pairing-Port.
    /// </summary>
    public async Task<(bool Ok, string Message)> PairAsync(string ip, int pairPort, string code)
    {
        await EnsureStartedAsync();
        try
        {
            var result = await Client.PairAsync(ip, pairPort, code);
            // Success is read from the reply text containing "Successfully paired". Any other
            // reply returns false with that text as the message.
            var ok = result.Contains("Successfully paired", StringComparison.OrdinalIgnoreCase);
            return (ok, result);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task DisconnectAsync(string ip, int port)
    {
        await EnsureStartedAsync();
        try
        {
            await Client.DisconnectAsync(ip, port);
        }
        catch
        {
            // TCP-Client war evtl. nie aufgebaut — wird verworfen.
        }
    }

    public async Task<bool> IsDeviceOnlineAsync(string ip, int port)
    {
        await EnsureStartedAsync();
        try
        {
            var devices = await Client.GetDevicesAsync();
            // A device counts as online only if its serial equals "ip:port" (case-insensitive) and
            // its state is Online. A listed device in any other state gives false.
            return devices.Any(IsOnlineFor(ip, port));
        }
        catch
        {
            return false;
        }
    }

    public async Task SendKeyEventAsync(int keyCode, string ip, int port)
    {
        // keyCode is an Android code such as those in KeyCodeMapper. For example, 19 becomes
        // "input keyevent 19".
        await SendAsync(ip, port, $"input keyevent {keyCode}");
    }

    public async Task SendTextAsync(string text, string ip, int port)
    {
        var safe = SanitizeText(text);
        // The text is sanitized first, then wrapped in double quotes for the device shell.
        await SendAsync(ip, port, "input text \"" + safe + "\"");
    }

    private static Func<AdvancedSharpAdbClient.Models.DeviceData, bool> IsOnlineFor(string ip, int port) =>
        d => d.Serial is not null
             && d.Serial.Equals($"{ip}:{port}", StringComparison.OrdinalIgnoreCase)
             && d.State == AdvancedSharpAdbClient.Models.DeviceState.Online;

    private async Task SendAsync(string ip, int port, string command)
    {
        await EnsureStartedAsync();
        var device = await FindOnlineDeviceAsync(ip, port);
        // If the device is not online, one connect attempt is made and the list is read once more.
        // A device that connects but never reaches Online throws the second message.
        if (device is null)
        {
            var (ok, msg) = await ConnectAsync(ip, port);
            if (!ok)
                throw new InvalidOperationException($"Nicht verbunden mit {ip}:{port} ({msg}).");
            device = await FindOnlineDeviceAsync(ip, port);
            if (device is null)
                throw new InvalidOperationException($"Gerät {ip}:{port} ist nicht online. Ggf. Autorisierung am Fire TV bestätigen.");
        }

        // The remote command is cancelled if it has not finished within 10 seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await Client.ExecuteRemoteCommandAsync(command, device, cts.Token);
    }

    private async Task<AdvancedSharpAdbClient.Models.DeviceData?> FindOnlineDeviceAsync(string ip, int port)
    {
        var devices = await Client.GetDevicesAsync();
        return devices.FirstOrDefault(IsOnlineFor(ip, port));
    }

    private static string SanitizeText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // A space becomes %s, which input text treats as a space. Quote, dollar, backslash and
            // backtick are dropped, as are control characters. For example, "a b$c" becomes
            // "a%sbc".
            if (c == ' ')
                sb.Append("%s");
            else if (c == '\"' || c == '$' || c == '\\' || c == '`')
                continue; // shell-gefährlich, z.B. startet ein `date` auf dem Fire TV
            else if (!char.IsControl(c))
                sb.Append(c);
        }
        return sb.ToString();
    }
}
