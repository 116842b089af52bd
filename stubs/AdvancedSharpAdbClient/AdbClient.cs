// Replacement for the AdvancedSharpAdbClient package, which no registry here serves. It holds
// only what FireControl's AdbService calls and speaks the adb server's host protocol over TCP:
// a request is its length in 4 hex digits and then the text; the server answers OKAY or FAIL,
// a FAIL or a reply text coming with a length of its own.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using AdvancedSharpAdbClient.Models;

namespace AdvancedSharpAdbClient
{
    public sealed class AdbServer
    {
        /// <summary>
        /// Nothing to do when a server answers on 127.0.0.1:5037; otherwise `path start-server`
        /// starts one, and with no path this throws.
        /// </summary>
        public void StartServer(string? path, bool restartServerIfNewer)
        {
            try
            {
                // Off the caller's thread, so a UI thread that waits here cannot deadlock.
                Task.Run(() => new AdbClient("127.0.0.1", 5037).QueryAsync("host:version")).GetAwaiter().GetResult();
                return;
            }
            catch (Exception ex) when (path is null)
            {
                throw new InvalidOperationException("Kein ADB-Server auf 127.0.0.1:5037 und kein adb gefunden.", ex);
            }
            catch
            {
                // No server answers: start one with the given adb.
            }

            using var process = Process.Start(new ProcessStartInfo(path, "start-server") { UseShellExecute = false })!;
            process.WaitForExit();
        }
    }

    public sealed class AdbClient(string host, int port)
    {
        public Task<string> ConnectAsync(string host, int port) => QueryAsync($"host:connect:{host}:{port}");

        public Task<string> PairAsync(string host, int port, string code) => QueryAsync($"host:pair:{code}:{host}:{port}");

        public Task<string> DisconnectAsync(string host, int port) => QueryAsync($"host:disconnect:{host}:{port}");

        /// <summary>Each line of host:devices is the serial and the state, split by a tab.</summary>
        public async Task<IEnumerable<DeviceData>> GetDevicesAsync()
        {
            var reply = await QueryAsync("host:devices");
            return reply.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.Split('\t'))
                .Select(parts => new DeviceData
                {
                    Serial = parts[0],
                    State = parts.ElementAtOrDefault(1) == "device" ? DeviceState.Online : DeviceState.Unknown,
                })
                .ToList();
        }

        /// <summary>Switches the connection to the device, runs the command and reads its output to the end.</summary>
        public async Task<string> ExecuteRemoteCommandAsync(string command, DeviceData device, CancellationToken cancellationToken)
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cancellationToken);
            var stream = tcp.GetStream();
            await RequestAsync(stream, $"host:transport:{device.Serial}", cancellationToken);
            await RequestAsync(stream, $"shell:{command}", cancellationToken);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return await reader.ReadToEndAsync(cancellationToken);
        }

        internal async Task<string> QueryAsync(string request)
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port);
            var stream = tcp.GetStream();
            await RequestAsync(stream, request, CancellationToken.None);
            return await ReadTextAsync(stream, CancellationToken.None);
        }

        private static async Task RequestAsync(NetworkStream stream, string request, CancellationToken ct)
        {
            var body = Encoding.UTF8.GetBytes(request);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"{body.Length:X4}").Concat(body).ToArray(), ct);
            var status = Encoding.ASCII.GetString(await ReadExactlyAsync(stream, 4, ct));
            if (status == "FAIL")
                throw new InvalidOperationException(await ReadTextAsync(stream, ct));
            if (status != "OKAY")
                throw new InvalidDataException($"Unerwartete Antwort des ADB-Servers: {status}");
        }

        private static async Task<string> ReadTextAsync(NetworkStream stream, CancellationToken ct)
        {
            var length = Convert.ToInt32(Encoding.ASCII.GetString(await ReadExactlyAsync(stream, 4, ct)), 16);
            return Encoding.UTF8.GetString(await ReadExactlyAsync(stream, length, ct));
        }

        private static async Task<byte[]> ReadExactlyAsync(NetworkStream stream, int count, CancellationToken ct)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer, ct);
            return buffer;
        }
    }
}

namespace AdvancedSharpAdbClient.Models
{
    public enum DeviceState
    {
        Unknown,
        Online,
    }

    public sealed class DeviceData
    {
        public string? Serial { get; init; }
        public DeviceState State { get; init; }
    }
}
