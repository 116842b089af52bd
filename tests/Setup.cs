using System.Runtime.CompilerServices;
using FireControl.Services;
using FireControl.ViewModels;
using FireTvStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FireControl.Tests;

/// <summary>One stand-in TV for the whole run; its ports are fixed, as the app's are.</summary>
public sealed class TvFixture : IAsyncLifetime
{
    public const string Pin = "1234";
    public const string PairingCode = "123456";

    public StandInTv Tv { get; } = new(Pin, PairingCode);

    public Task InitializeAsync() => Tv.StartAsync();

    public Task DisposeAsync() => Tv.DisposeAsync().AsTask();
}

[CollectionDefinition("TV")]
public sealed class TvCollection : ICollectionFixture<TvFixture>;

internal static class Setup
{
    /// <summary>The app's settings go to a temporary folder, never the real user's.</summary>
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
    {
        var home = Directory.CreateTempSubdirectory("firecontrol-tests").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
    }

    public static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FireControl", "settings.json");

    /// <summary>Writes the settings of an earlier start (null: none) and makes the view model as MainWindow does.</summary>
    public static MainViewModel NewViewModel(out FireTvRestClient rest, string? settingsJson = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        if (settingsJson is null)
            File.Delete(SettingsFile);
        else
            File.WriteAllText(SettingsFile, settingsJson);
        rest = new FireTvRestClient();
        return new MainViewModel(new AdbService(), new MdnsDeviceScanner(), rest) { IpAddress = "127.0.0.1" };
    }
}
