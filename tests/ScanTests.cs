using System.Net.NetworkInformation;
using FireTvStandIn;

namespace FireControl.Tests;

[Collection("TV")]
public sealed class ScanTests
{
    [Fact]
    public async Task TheAnnouncingTvIsListedOnce_WithNoneStatusSaysNoneFound()
    {
        // mDNS must not leave the machine: the README's test command runs this in a network namespace with loopback alone.
        Assert.All(NetworkInterface.GetAllNetworkInterfaces(), n => Assert.Equal(NetworkInterfaceType.Loopback, n.NetworkInterfaceType));
        var vm = Setup.NewViewModel(out _);

        using (new MdnsAnnouncer("Wohnzimmer", "127.0.0.1"))
            await vm.ScanDevicesCommand.ExecuteAsync(null);
        var tv = Assert.Single(vm.Devices);
        // Three services are announced for one host, yet one device is expected, carrying the WiFi
        // remote port 8009 and the announced name.
        Assert.Equal(("127.0.0.1", 8009, "Wohnzimmer  (127.0.0.1)"), (tv.IpAddress, tv.Port, tv.DisplayName));
        Assert.Equal(" (TLS-Pairing nötig)", tv.PairingHint);
        Assert.Equal("1 Gerät(e) gefunden.", vm.Status);

        vm.IpAddress = string.Empty;
        vm.SelectedDevice = tv;
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.StartsWith("PIN-Anzeige am Fire TV angefordert", vm.Status);

        await vm.ScanDevicesCommand.ExecuteAsync(null);
        Assert.Empty(vm.Devices);
        Assert.StartsWith("Keine Fire TVs gefunden.", vm.Status);
    }
}
