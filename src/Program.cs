using System;
using Avalonia;
using Velopack;

namespace GalraRen.Desktop;

internal static class Program
{
    /// <summary>
    /// Velopack runs first: during install and update it handles its own arguments and exits before
    /// any window opens.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
