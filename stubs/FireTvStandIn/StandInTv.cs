// Part of the stand-in Fire TV: the TV's REST remote API (HTTPS 8080 with a self-signed
// certificate made at start, wake on HTTP 8009) and the adb server on 5037 that the TV is
// attached to. What arrives is printed and kept in Received.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FireTvStandIn;

public sealed class StandInTv(string pin, string pairingCode, string address = "127.0.0.1") : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<string, bool> _connected = new();
    private readonly TcpListener _adb = new(IPAddress.Parse(address), 5037);
    private readonly CancellationTokenSource _stop = new();
    private WebApplication? _rest;

    /// <summary>The TV's own ADB serial; adb connect succeeds only for it.</summary>
    public string Serial => $"{address}:5555";

    public ConcurrentQueue<string> Received { get; } = new();

    /// <summary>The TV forgets every token it issued, as after a reset of its remote pairing.</summary>
    public void ForgetTokens() => _tokens.Clear();

    public async Task StartAsync()
    {
        var ip = IPAddress.Parse(address);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(ip, 8080, o => o.UseHttps(MakeCertificate()));
            k.Listen(ip, 8009);
        });
        _rest = builder.Build();
        _rest.MapGet("/", () => Results.Ok());
        _rest.MapPost("/apps/FireTVRemote", () => Keep("wake"));
        _rest.MapPost("/v1/FireTV/pin/display", () => Keep($"pin display: {pin}"));
        _rest.MapPost("/v1/FireTV/pin/verify", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            if (!body.RootElement.TryGetProperty("pin", out var given) || given.GetString() != pin)
                return Results.BadRequest();
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = true;
            return Results.Json(new { description = token });
        });
        foreach (var route in new[] { "/v1/FireTV", "/v1/media", "/v1/FireTV/text" })
            _rest.MapPost(route, async (HttpRequest request) =>
            {
                if (!_tokens.ContainsKey(request.Headers["X-Client-Token"].ToString()))
                    return Results.Unauthorized();
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                return Keep($"{request.Path}{request.QueryString} {body}");
            });
        await _rest.StartAsync();

        _adb.Start();
        _ = Task.Run(ServeAdbAsync);
    }

    private IResult Keep(string what)
    {
        Console.WriteLine($"TV: {what}");
        Received.Enqueue(what);
        return Results.Ok();
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Fire TV Stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private async Task ServeAdbAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _adb.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await AnswerAdbAsync(client.GetStream()); }
                    catch (Exception ex) when (ex is IOException or EndOfStreamException) { }
                }
            });
        }
    }

    /// <summary>One host request per connection; host:transport switches it to the TV for one shell command.</summary>
    private async Task AnswerAdbAsync(NetworkStream stream)
    {
        var parts = (await ReadRequestAsync(stream)).Split(':');
        var target = parts.Length >= 2 ? $"{parts[^2]}:{parts[^1]}" : string.Empty;
        switch (parts[0] == "host" ? parts[1] : string.Empty)
        {
            case "version":
                // The version is a fixed reply here, where a real adb server reports the one it
                // was built with.
                await ReplyAsync(stream, "OKAY", "0029");
                break;
            case "connect" when target == Serial:
                await ReplyAsync(stream, "OKAY", _connected.TryAdd(target, true) ? $"connected to {target}" : $"already connected to {target}");
                break;
            case "connect":
                await ReplyAsync(stream, "OKAY", $"failed to connect to {target}");
                break;
            case "pair" when parts[2] == pairingCode && parts[3] == address:
                await ReplyAsync(stream, "OKAY", $"Successfully paired to {target}");
                break;
            case "pair":
                await ReplyAsync(stream, "OKAY", "Failed: Wrong password or connection was dropped.");
                break;
            case "disconnect":
                _connected.TryRemove(target, out _);
                await ReplyAsync(stream, "OKAY", $"disconnected {target}");
                break;
            case "devices":
                await ReplyAsync(stream, "OKAY", string.Concat(_connected.Keys.Select(serial => $"{serial}\tdevice\n")));
                break;
            case "transport" when _connected.ContainsKey(target):
                // Unlike a real adb server with a device behind it, the shell command is not run:
                // it is only recorded, and the connection closes after the second OKAY with no
                // output, so the client reads an empty string.
                await stream.WriteAsync(Encoding.ASCII.GetBytes("OKAY"));
                var shell = await ReadRequestAsync(stream);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("OKAY"));
                Keep(shell);
                break;
            case "transport":
                await ReplyAsync(stream, "FAIL", $"device '{target}' not found");
                break;
            default:
                await ReplyAsync(stream, "FAIL", "unknown host service");
                break;
        }
    }

    private static async Task<string> ReadRequestAsync(NetworkStream stream)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length);
        var body = new byte[Convert.ToInt32(Encoding.ASCII.GetString(length), 16)];
        await stream.ReadExactlyAsync(body);
        return Encoding.UTF8.GetString(body);
    }

    private static async Task ReplyAsync(NetworkStream stream, string status, string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"{status}{body.Length:X4}").Concat(body).ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _adb.Stop();
        if (_rest is not null)
            await _rest.DisposeAsync();
    }
}
