/*
 * Sets up a headless run of the app for the tests. A module initializer moves HOME and the XDG
 * data and config folders into a new temporary folder. It then starts the portal server from the
 * DLL named in the assembly's metadata, on a free loopback port, with a seeded state file. It
 * points the app at that server through GALRAREN_API_URL and blocks until the server answers.
 * Avalonia's headless test runner builds App through BuildAvaloniaApp. Ui then shows views in
 * windows, finds their controls, simulates clicks and polls for results while pumping the UI
 * dispatcher.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Velopack;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GalraRen.Desktop.Tests.TestApp))]
// The views share ApiClient's session and the app's files, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalraRen.Desktop.Tests;

/// <summary>
/// The app as the tests run it: its own App, headless, with HOME and the data folder in a temporary
/// folder and ApiClient pointed at the portal stand-in on a free loopback port.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Path of the JSON file the portal reads and writes through --state; it stays empty until
    /// StartPortal sets it.
    /// </summary>
    public static string PortalState { get; private set; } = "";

    /// <summary>
    /// A module initializer runs before other code in this assembly, so the environment variables
    /// are in place before App or ApiClient read them.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("galraren-tests-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        Environment.SetEnvironmentVariable("HOME", home);
        // With these set, the app's data and config folders resolve inside the temporary home
        // rather than the real user's.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        StartPortal(home);
        // Handlers run in subscription order, so the portal registered in StartPortal is killed
        // before its state file's folder is deleted.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, recursive: true);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Velopack's startup handling runs before Avalonia is configured.
        VelopackApp.Build().Run();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port, which is read and then released; another
    /// process could take it before the portal binds it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void StartPortal(string home)
    {
        PortalState = Path.Combine(home, "portal-state.json");
        File.WriteAllText(PortalState, Seed);
        // Single throws unless exactly one PortalDll metadata entry exists.
        var dll = typeof(TestApp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PortalDll").Value!;
        var url = $"http://127.0.0.1:{FreePort()}";
        // DOTNET_HOST_PATH names the running dotnet host when set; otherwise "dotnet" is resolved
        // from PATH.
        var portal = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--urls", url, "--state", PortalState, "--Logging:LogLevel:Default=Warning" },
        })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => portal.Kill();
        Environment.SetEnvironmentVariable("GALRAREN_API_URL", url + "/api");

        using var http = new HttpClient();
        // Up to 150 tries with 200 ms pauses, about 30 seconds. Any HTTP response, even an error
        // status, ends the wait, because only a failed connection throws. Wait wraps that
        // exception in AggregateException.
        for (var i = 0; i < 150; i++)
        {
            try
            {
                http.GetAsync(url + "/api/me").Wait();
                return;
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }
        throw new InvalidOperationException("The portal stand-in did not start.");
    }

    /// <summary>Accounts whose password is "password123"; "expired" is past its expiry date.</summary>
    private const string Seed = """
        { "accounts": [
          { "email": "active@example.com", "password": "password123", "verified": true,
            "createdAt": "2026-03-01T10:00:00Z",
            "subscription": { "status": "active", "expiresAt": "2099-06-01T00:00:00Z",
              "allowance": { "devices": 3, "trafficGb": 100 }, "periodMonths": 6, "extraDevices": 2, "extraTrafficGb": 50 } },
          { "email": "expired@example.com", "password": "password123", "verified": true,
            "subscription": { "status": "active", "expiresAt": "2020-01-01T00:00:00Z",
              "allowance": { "devices": 3, "trafficGb": 100 } } },
          { "email": "none@example.com", "password": "password123", "verified": true, "devices": null },
          { "email": "devices@example.com", "password": "password123", "verified": true, "removalsLeft": 1,
            "subscription": { "status": "active", "expiresAt": "2099-06-01T00:00:00Z",
              "allowance": { "devices": 3, "trafficGb": 100 } },
            "devices": [
              { "hwid": "pc-1", "name": "Ноутбук", "platform": "Windows", "osVersion": "11", "app": "GalraRen", "addedAt": "2026-03-02T10:00:00Z" },
              { "hwid": "phone-1", "name": "Телефон", "platform": "Android", "osVersion": "", "app": "GalraRen", "addedAt": "2026-04-02T10:00:00Z" } ] }
        ] }
        """;
}

/// <summary>What a user does with the views: clicks, and waiting for the portal's answer.</summary>
public static class Ui
{
    /// <summary>Puts the view in a shown window, so it is attached as in the app.</summary>
    public static T Show<T>(T view) where T : Control
    {
        // A shown window gives the view a root, so it is laid out and receives attached events.
        // The window is not closed here.
        new Window { Content = view, Width = 480, Height = 2000 }.Show();
        return view;
    }

    /// <summary>
    /// The null-forgiving result means a wrong name surfaces later as a NullReferenceException.
    /// </summary>
    public static T Named<T>(this Control view, string name) where T : Control => view.FindControl<T>(name)!;

    /// <summary>
    /// Only buttons whose Content is exactly this string match; First throws if none does.
    /// </summary>
    public static Button ButtonWith(this Control view, string content) =>
        view.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>A toggle changes state first, as a mouse click does, then Click is raised.</summary>
    public static void Click(Control control)
    {
        // A RadioButton always ends checked, as clicking it does. Other toggles flip: true becomes
        // false, while false or null becomes true.
        if (control is ToggleButton toggle) toggle.IsChecked = toggle is RadioButton || toggle.IsChecked != true;
        control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 400 times at 25 ms, about 10 seconds. RunJobs runs queued UI-thread work, so
        // continuations posted to the dispatcher can complete the condition.
        for (var i = 0; i < 400 && !condition(); i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        // Rechecking after the loop makes a timeout fail the test.
        Assert.True(condition());
    }
}
