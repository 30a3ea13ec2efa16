using System.Runtime.CompilerServices;
using Xunit;

// Tests share process-wide state (HOME, the stand-in's addresses, the working folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelneRia.Tests;

/// <summary>
/// Points HOME, the XDG folders and the working folder at a fresh temp folder before any app code
/// runs, so no test touches the user's own folders, settings or a real hosts file. Windows ignores
/// those variables, so there the run stops before any test.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        if (OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("SelneRia.Tests run on Linux only (as CI does): on Windows they would write the real "
                + "hosts file, settings, AppData, Recent folder and desktop wallpaper.");
            Environment.Exit(1);
        }
        Root = Path.Combine(Path.GetTempPath(), "selneria-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        // The folders must exist, or GetFolderPath returns "" for LocalApplicationData and ApplicationData.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName);
        Directory.SetCurrentDirectory(Root);
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir(string name = "t")
    {
        var dir = Path.Combine(Root, "work", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
