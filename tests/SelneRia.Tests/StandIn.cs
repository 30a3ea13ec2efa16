using SelneRia.Stubs;

namespace SelneRia.Tests;

/// <summary>
/// The stubs/SuiteServer stand-in on a free loopback port, with its own releases and wallpaper
/// folders, and the app's three address settings pointed at it.
/// </summary>
internal sealed class StandIn : IDisposable
{
    public string Releases { get; } = TestEnvironment.NewDir("releases");
    public string Wallpapers { get; } = TestEnvironment.NewDir("wallpapers");
    public SuiteServer Server { get; }

    public StandIn()
    {
        // The key is the placeholder the app's WelbenoCenterService signs with.
        Server = new SuiteServer("YOUR_SERVER_KEY", Releases, Wallpapers);
        Server.Start();
        Environment.SetEnvironmentVariable("SELNERIA_CENTER_URL", Server.BaseUrl + "center/?r=open/");
        Environment.SetEnvironmentVariable("SELNERIA_UPDATE_URL", Server.BaseUrl + "update/");
        Environment.SetEnvironmentVariable("SELNERIA_WALLPAPER_URL", Server.BaseUrl + "wallpaper/");
    }

    public void Dispose() => Server.Dispose();
}
