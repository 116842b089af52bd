/*
 * Checks what the settings file keeps between starts: the last IP and mode of an ADB connection,
 * and a client token that applies only to the IP stored with it.
 */
using FireControl.Models;
using FireControl.Services;
using FireControl.ViewModels;

namespace FireControl.Tests;

[Collection("TV")]
public sealed class SettingsTests
{
    [Fact]
    public async Task AnAdbConnectionsIpAndModeComeBackAtTheNextStart()
    {
        var vm = Setup.NewViewModel(out _);
        vm.ConnectionMode = ConnectionMode.Adb;
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.Status);
        await vm.DisconnectCommand.ExecuteAsync(null);

        // Built directly, not through Setup, so the settings file from the first view model stays
        // and IpAddress is not preset.
        var next = new MainViewModel(new AdbService(), new MdnsDeviceScanner(), new FireTvRestClient());
        Assert.Equal("127.0.0.1", next.IpAddress);
        Assert.Equal(ConnectionMode.Adb, next.ConnectionMode);
    }

    [Fact]
    public void AStoredTokenIsUsedOnlyForItsOwnIp()
    {
        Setup.NewViewModel(out var rest,
            """{"LastIpAddress":"127.0.0.1","ClientToken":"plain-token","TokenIpAddress":"127.0.0.1"}""");
        Assert.Equal("plain-token", rest.Token);

        Setup.NewViewModel(out rest,
            """{"LastIpAddress":"127.0.0.1","LastMode":"WifiRemote","ClientToken":"plain-token","TokenIpAddress":"127.0.0.2"}""");
        Assert.Null(rest.Token);
    }
}
