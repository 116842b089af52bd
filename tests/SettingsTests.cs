using FireControl.Models;

namespace FireControl.Tests;

[Collection("TV")]
public sealed class SettingsTests
{
    [Fact]
    public void LastIpAndModeComeBack_TokenOnlyForItsOwnIp()
    {
        var vm = Setup.NewViewModel(out var rest,
            """{"LastIpAddress":"127.0.0.1","LastMode":"Adb","ClientToken":"plain-token","TokenIpAddress":"127.0.0.1"}""");
        Assert.Equal("127.0.0.1", vm.IpAddress);
        Assert.Equal(ConnectionMode.Adb, vm.ConnectionMode);
        Assert.Equal("plain-token", rest.Token);

        Setup.NewViewModel(out rest,
            """{"LastIpAddress":"127.0.0.1","LastMode":"WifiRemote","ClientToken":"plain-token","TokenIpAddress":"127.0.0.2"}""");
        Assert.Null(rest.Token);
    }
}
