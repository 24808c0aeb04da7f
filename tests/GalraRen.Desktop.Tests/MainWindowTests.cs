/*
 * Opens the main window headlessly and checks its two tabs, its title, its icon and the cached
 * .ico file. It also checks that four links reach the system browser. The browser check swaps in a
 * recording script on PATH and restores PATH afterward.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using GalraRen.Desktop.Core;
using GalraRen.Desktop.Views;
using Xunit;
using static GalraRen.Desktop.Tests.Ui;

namespace GalraRen.Desktop.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Start_OpensBothTabs_AndCachesTheShortcutIcon()
    {
        var window = new MainWindow();
        window.Show();

        var tabs = window.GetLogicalDescendants().OfType<TabItem>().ToArray();
        Assert.Equal(new object[] { "Аккаунт", "Настройки" }, tabs.Select(t => t.Header));
        Assert.IsType<AccountView>(tabs[0].Content);
        Assert.IsType<SettingsView>(tabs[1].Content);
        Assert.Equal("GalraRen", window.Title);
        Assert.NotNull(window.Icon);
        // The icon file must exist on disk in the app data folder, beside settings.json; a window
        // icon alone would not prove this.
        Assert.True(File.Exists(Path.Combine(AppSettings.Folder, "galraren.ico")));
    }

    /// <summary>The default browser here is xdg-open; a script of that name on PATH records what it is given.</summary>
    [AvaloniaFact]
    public async Task Links_OpenInTheBrowser()
    {
        // Starts the window without a session.
        await ApiClient.LogoutAsync();
        var bin = Directory.CreateTempSubdirectory("galraren-browser-").FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        // The script appends its first argument and a newline to the file. Without the execute
        // bit, launching it would fail.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so this script is found before any system xdg-open; ':' separates PATH entries
        // on Unix.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var window = new MainWindow();
            window.Show();
            Click(window.ButtonWith("Забыли пароль?"));
            Click(window.ButtonWith("Оплатить"));
            Click(window.ButtonWith("FAQ (сайт)"));
            Click(window.ButtonWith("Поддержка (сайт)"));

            var expected = "https://account-portal.example/forgot\nhttps://account-portal.example/checkout\n"
                + "https://vpnclient.example/faq\nhttps://vpnclient.example/support\n";
            // Links may open asynchronously, so the test waits until the total length is reached
            // instead of a line count.
            await Until(() => File.Exists(opened) && File.ReadAllText(opened).Length >= expected.Length);
            // Both sides are sorted because the order of launches is not fixed; each ends with an
            // empty element from the final newline.
            Assert.Equal(expected.Split('\n').Order(), File.ReadAllText(opened).Split('\n').Order());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, recursive: true);
        }
    }
}
