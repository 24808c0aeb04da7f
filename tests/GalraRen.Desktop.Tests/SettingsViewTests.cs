/*
 * Checks what the Settings tab leaves behind: the Run registry value for autostart, settings.json
 * for VPN mode and theme, and the live log panel. It also covers the update check in a copy that
 * is not installed and the application reset. Registry values are read back through the same
 * Microsoft.Win32 calls that write them.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using GalraRen.Desktop.Core;
using GalraRen.Desktop.Views;
using Microsoft.Win32;
using Xunit;
using static GalraRen.Desktop.Tests.Ui;

namespace GalraRen.Desktop.Tests;

public class SettingsViewTests
{
    /// <summary>
    /// The per-user key whose values Windows runs at sign-in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ProxyKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    [AvaloniaFact]
    public void Autostart_SetsAndDeletesTheRunValue()
    {
        var check = Show(new SettingsView()).Named<CheckBox>("AutostartCheck");

        Click(check);
        // The process path is stored in quotes, so a path containing spaces runs as one command.
        Assert.Equal($"\"{Environment.ProcessPath}\"", Registry.CurrentUser.OpenSubKey(RunKey, false)!.GetValue("GalraRen"));
        Assert.True(AppSettings.Current.AutostartEnabled);
        Assert.True(Show(new SettingsView()).Named<CheckBox>("AutostartCheck").IsChecked);

        Click(check);
        // Unchecking deletes the value, and GetValue returns null for an absent value.
        Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey, false)!.GetValue("GalraRen"));
        Assert.False(AppSettings.Current.AutostartEnabled);
    }

    [AvaloniaFact]
    public void VpnModeAndTheme_ReachSettingsJson()
    {
        var view = Show(new SettingsView());
        Click(view.Named<RadioButton>("CompatibleTunRadio"));
        // The box starts checked for Dark, so this click switches the theme to Light.
        Click(view.Named<CheckBox>("DarkThemeCheck"));

        // Read from the file, because AppSettings.Current is loaded only once and could not show
        // whether Save wrote anything.
        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")))!;
        Assert.False(saved.UseNativeTun);
        Assert.Equal("Light", saved.Theme);
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        var again = Show(new SettingsView());
        Assert.True(again.Named<RadioButton>("CompatibleTunRadio").IsChecked);
        Assert.False(again.Named<CheckBox>("DarkThemeCheck").IsChecked);

        // These clicks set native TUN and Dark back, the defaults that later tests start from.
        Click(view.Named<RadioButton>("NativeTunRadio"));
        Click(view.Named<CheckBox>("DarkThemeCheck"));
        Assert.True(AppSettings.Current.UseNativeTun);
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
    }

    [AvaloniaFact]
    public async Task LogsPanel_ShowsTheSnapshotThenLiveLines()
    {
        LogStore.Clear();
        LogStore.Add("[test] первая");
        var view = Show(new SettingsView());
        var box = view.Named<TextBox>("LogsBox");

        Click(view.ButtonWith("Показать технические логи"));
        // When the panel opens, it fills from Snapshot, with a newline after each line.
        Assert.Equal("[test] первая\n", box.Text);

        // Added on a pool thread, where LineAdded is raised. RunJobs runs the queued dispatcher
        // work before the text is checked.
        await Task.Run(() => LogStore.Add("[test] вторая"));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("[test] первая\n[test] вторая\n", box.Text);
    }

    [AvaloniaFact]
    public async Task UpdateCheck_NotInstalled_SaysSo()
    {
        var view = Show(new SettingsView());
        var button = view.Named<Button>("CheckUpdateButton");
        // The copy is not installed, so CurrentVersion falls back to the three-part assembly
        // version, such as 1.2.3.
        Assert.Equal("Версия " + typeof(App).Assembly.GetName().Version!.ToString(3), view.Named<TextBlock>("VersionText").Text);

        Click(button);
        // Waiting for the button to be enabled again marks the end of the check; CheckAsync
        // returns null at once when the copy is not installed.
        await Until(() => button.IsEnabled);
        Assert.Equal("Обновления доступны только в установленной версии", view.Named<TextBlock>("UpdateStatusText").Text);
    }

    [AvaloniaFact]
    public void Reset_ForgetsSessionAndLink_TurnsProxyOff_LeavesOneLine()
    {
        SessionStore.Save("token");
        var link = Path.Combine(AppSettings.Folder, "subscription-link");
        File.WriteAllText(link, "vless://example");
        Registry.CurrentUser.OpenSubKey(ProxyKey, true)!.SetValue("ProxyEnable", 1);
        // An old line that the reset must remove from the log.
        LogStore.Add("[test] старая строка");

        Click(Show(new SettingsView()).ButtonWith("Сброс приложения"));

        Assert.Null(SessionStore.Load());
        Assert.False(File.Exists(link));
        // Disable writes the integer 0, and GetValue returns numbers as int, so this matches the
        // literal 0.
        Assert.Equal(0, Registry.CurrentUser.OpenSubKey(ProxyKey, false)!.GetValue("ProxyEnable"));
        // Single passes only if the log was cleared and then given exactly one "[app]" line.
        Assert.StartsWith("[app] ", Assert.Single(LogStore.Snapshot()));
    }
}
