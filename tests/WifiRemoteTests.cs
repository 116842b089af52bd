using FireControl.Services;
using FireControl.ViewModels;

namespace FireControl.Tests;

[Collection("TV")]
public sealed class WifiRemoteTests(TvFixture fixture)
{
    private async Task<MainViewModel> ConnectWithPinAsync()
    {
        var vm = Setup.NewViewModel(out _);
        await vm.ConnectCommand.ExecuteAsync(null);
        vm.PairCode = TvFixture.Pin;
        await vm.PairAndConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.Status);
        return vm;
    }

    /// <summary>The app sends at most one key per 120 ms.</summary>
    private static async Task SendKeyAsync(MainViewModel vm, int keyCode)
    {
        // 150 ms keeps each key clear of that limit.
        await Task.Delay(150);
        await vm.SendKeyCommand.ExecuteAsync(keyCode);
    }

    [Fact]
    public async Task ConnectAsksForThePin_AWrongPinFailsAndIsCleared_TheRightOneConnects()
    {
        var vm = Setup.NewViewModel(out var rest);
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.Contains($"pin display: {TvFixture.Pin}", fixture.Tv.Received);

        vm.PairCode = "0000";
        await vm.PairAndConnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
        Assert.Equal(string.Empty, vm.PairCode);

        vm.PairCode = TvFixture.Pin;
        await vm.PairAndConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.Status);
        Assert.NotNull(rest.Token);
    }

    [Fact]
    public async Task KeysAndTextArrive_AVolumeKeyIsRefused()
    {
        var vm = await ConnectWithPinAsync();
        await SendKeyAsync(vm, KeyCodeMapper.DpadUp);
        await SendKeyAsync(vm, KeyCodeMapper.PlayPause);
        vm.TextToSend = "hallo";
        await vm.SendTextCommand.ExecuteAsync(null);
        Assert.Contains(fixture.Tv.Received, r => r.StartsWith("/v1/FireTV?action=dpad_up"));
        Assert.Contains(fixture.Tv.Received, r => r.StartsWith("/v1/media?action=play"));
        Assert.Contains("/v1/FireTV/text {\"text\":\"hallo\"}", fixture.Tv.Received);

        var before = fixture.Tv.Received.Count;
        await SendKeyAsync(vm, KeyCodeMapper.VolumeUp);
        // The refused key never reaches the TV: nothing new is recorded.
        Assert.Equal(before, fixture.Tv.Received.Count);
        Assert.StartsWith("Fire-TV-REST-Schnittstelle unterstützt diese Taste nicht", vm.Status);
    }

    [Fact]
    public async Task AKeyWithATokenTheTvForgotDisconnects()
    {
        var vm = await ConnectWithPinAsync();
        fixture.Tv.ForgetTokens();
        await SendKeyAsync(vm, KeyCodeMapper.DpadDown);
        Assert.False(vm.IsConnected);
        Assert.StartsWith("Token ungültig", vm.Status);
    }

    [Fact]
    public async Task DisconnectKeepsTheToken_ReconnectProbesItWithHome()
    {
        var vm = await ConnectWithPinAsync();
        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);

        var pinsShown = fixture.Tv.Received.Count(r => r.StartsWith("pin display"));
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, vm.Status);
        Assert.Contains(fixture.Tv.Received, r => r.StartsWith("/v1/FireTV?action=home"));
        // Reconnecting reuses the kept token and checks it with a home key instead of asking for
        // the PIN again.
        Assert.Equal(pinsShown, fixture.Tv.Received.Count(r => r.StartsWith("pin display")));
    }

    [Fact]
    public async Task ATvWhoseCertificateDiffersFromThePinIsNotConnected()
    {
        var vm = Setup.NewViewModel(out _, """{"PinnedCerts":{"127.0.0.1":"00"}}""");
        var pinsShown = fixture.Tv.Received.Count(r => r.StartsWith("pin display"));
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.DoesNotContain("angefordert", vm.Status);
        vm.PairCode = TvFixture.Pin;
        await vm.PairAndConnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
        Assert.Equal(pinsShown, fixture.Tv.Received.Count(r => r.StartsWith("pin display")));
    }
}
