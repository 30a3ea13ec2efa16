// Stand-in for the maker's account/billing centre, update feed and wallpaper catalog, which cannot be
// had here: runs SuiteServer on a loopback port until Ctrl+C. Requests are checked against the client's
// placeholder key; nobody is signed in (only tests create users, in-process).
//   dotnet run --project stubs/SuiteServer -- --port 5080 [--releases DIR] [--wallpapers DIR]
namespace SelneRia.Stubs;

internal static class Program
{
    /// <summary>
    /// The key is the placeholder the client ships with, and the folders default to the sample data
    /// copied beside the program, so a bare run serves the app as built.
    /// </summary>
    private static void Main(string[] args)
    {
        int port = 0;
        string releases = Path.Combine(AppContext.BaseDirectory, "data", "releases");
        string wallpapers = Path.Combine(AppContext.BaseDirectory, "data", "wallpapers");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--releases": releases = args[i + 1]; break;
                case "--wallpapers": wallpapers = args[i + 1]; break;
                default: Console.Error.WriteLine($"未知参数: {args[i]}"); return;
            }
        }

        using var server = new SuiteServer("YOUR_SERVER_KEY", releases, wallpapers);
        server.Start(port);
        Console.WriteLine($"SuiteServer 替身服务器已启动: {server.BaseUrl}");
        Console.WriteLine($"  set SELNERIA_CENTER_URL={server.BaseUrl}center/?r=open/");
        Console.WriteLine($"  set SELNERIA_UPDATE_URL={server.BaseUrl}update/");
        Console.WriteLine($"  set SELNERIA_WALLPAPER_URL={server.BaseUrl}wallpaper/");
        Console.WriteLine("按 Ctrl+C 停止");

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
