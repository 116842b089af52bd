using System.Threading.Tasks;

namespace FireControl.Services;

/// <summary>Bundled-adb helper producing a live 'device' transport to a Fire TV.</summary>
public interface IAdbService
{
    /// <summary>Starts the persistent adb server in the background so first command is instant.</summary>
    Task StartAsync();

    /// <summary>adb connect ip:port.</summary>
    Task<(bool Ok, string Message)> ConnectAsync(string ip, int port);

    /// <summary>adb pair ip:pairingPort &lt;6-digit code&gt; (Wireless Debugging pairing; port changes every session).</summary>
    Task<(bool Ok, string Message)> PairAsync(string ip, int pairPort, string code);

    /// <summary>
    /// Takes the same ip and port pair used for connecting, which identifies the transport.
    /// </summary>
    Task DisconnectAsync(string ip, int port);

    /// <summary>adb -s host:port shell input keyevent &lt;code&gt;.</summary>
    Task SendKeyEventAsync(int keyCode, string ip, int port);

    /// <summary>Argv-based 'shell input text' to preserve spaces and symbols.</summary>
    Task SendTextAsync(string text, string ip, int port);

    /// <summary>True only when 'adb devices' reports this exact serial as 'device'.</summary>
    Task<bool> IsDeviceOnlineAsync(string ip, int port);

    /// <summary>
    /// Reports whether StartAsync has already brought up the adb server.
    /// </summary>
    bool IsStarted { get; }
    /// <summary>
    /// Path of the bundled adb executable that the other members run.
    /// </summary>
    string? AdbPath { get; }
}
