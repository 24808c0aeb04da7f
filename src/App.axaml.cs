/*
 * Starts the Avalonia application. The XAML is loaded and the saved theme is applied. Once the
 * framework is ready, the shortcut icon is refreshed and, only under a classic desktop lifetime,
 * the main window is created.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using GalraRen.Desktop.Core;

namespace GalraRen.Desktop;

public partial class App : Application
{
    /// <summary>
    /// The saved theme is applied before any window opens; SettingsView switches it later.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Only the exact value "Dark" gives the dark theme; any other value, "dark" included,
        // gives Light.
        RequestedThemeVariant = AppSettings.Current.Theme == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        DesktopShortcutIcon.Refresh();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
