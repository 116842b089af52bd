using FireControl.Models;
using FireControl.Services;

namespace FireControl.Tests;

[Collection("TV")]
public sealed class AdbTests(TvFixture fixture)
{
    private static FireControl.ViewModels.MainViewModel NewAdbViewModel()
    {
        var vm = Setup.NewViewModel(out _);
        vm.ConnectionMode = ConnectionMode.Adb;
        return vm;
    }

    [Fact]
    public void ChoosingAdbStartsTheServerAndSwitchesTheModeTexts()
    {
        var vm = Setup.NewViewModel(out _);
        Assert.False(vm.IsVolumeInfoEnabled);
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        vm.ConnectionMode = ConnectionMode.Adb;
        Assert.True(vm.IsVolumeInfoEnabled);
        // Superset passes when the raised names include at least these six; other notifications
        // may come as well.
        Assert.Superset(new HashSet<string?> { nameof(vm.ModeHint), nameof(vm.PairLabel), nameof(vm.PairButtonContent),
            nameof(vm.PairBoxToolTip), nameof(vm.IsVolumeInfoEnabled), nameof(vm.AdbStatus) }, changed.ToHashSet());
    }

    [Fact]
    public async Task ConnectSendsKeysAndSanitizedTextThenDisconnects()
    {
        var vm = NewAdbViewModel();
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.Status);
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.Status);

        int? flashed = null;
        vm.KeyPressed += keyCode => flashed = keyCode;
        await vm.SendKeyCommand.ExecuteAsync(KeyCodeMapper.DpadUp);
        Assert.Equal(KeyCodeMapper.DpadUp, flashed);
        vm.TextToSend = "a b$";
        await vm.SendTextCommand.ExecuteAsync(null);
        // DpadUp reaches the TV as keyevent 19, and "a b$" arrives as a%sb: the space becomes %s
        // and the $ is dropped.
        Assert.Contains("shell:input keyevent 19", fixture.Tv.Received);
        Assert.Contains("shell:input text \"a%sb\"", fixture.Tv.Received);

        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
        Assert.False(await new AdbService().IsDeviceOnlineAsync("127.0.0.1", 5555));
    }

    [Fact]
    public async Task ConnectToAnAddressThatIsNotTheTvFails()
    {
        var vm = NewAdbViewModel();
        vm.IpAddress = "127.0.0.2";
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
        Assert.StartsWith("Verbindung fehlgeschlagen: failed to connect", vm.Status);
    }

    [Fact]
    public async Task PairWithAWrongCodeClearsIt_TheRightCodePairsAndConnects()
    {
        var vm = NewAdbViewModel();
        vm.PairCode = "000000";
        await vm.PairAndConnectCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.PairCode);
        Assert.StartsWith("Pairing fehlgeschlagen", vm.Status);

        vm.PairCode = TvFixture.PairingCode;
        await vm.PairAndConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.Status);
        await vm.DisconnectCommand.ExecuteAsync(null);
    }
}
