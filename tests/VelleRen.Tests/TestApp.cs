using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using VelleRen;

[assembly: AvaloniaTestApplication(typeof(VelleRen.Tests.TestApp))]

namespace VelleRen.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The repository's sample databases (stubs/data).</summary>
    public static string Sample(string name, [CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "stubs", "data", name));

    /// <summary>A fresh empty folder under the temp directory.</summary>
    public static string TempDir()
    {
        var path = Path.Combine(Path.GetTempPath(), "velleren-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
