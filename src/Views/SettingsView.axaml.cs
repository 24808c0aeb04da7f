/*
 * A settings page that sets its controls in the constructor from the per-user Windows Run registry
 * key and AppSettings.Current, then writes each change back through click handlers that update
 * AppSettings and call AppSettings.Save. It also mirrors LogStore into a text box: a full snapshot
 * loads when the logs panel opens, and later lines arrive through LineAdded. Other handlers check
 * for updates, open help pages and clear stored session data.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using GalraRen.Desktop.Core;

namespace GalraRen.Desktop.Views;

public partial class SettingsView : UserControl
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "GalraRen";
    private const string SiteBaseUrl = "https://vpnclient.example";

    public SettingsView()
    {
        InitializeComponent();
        VersionText.Text = "Версия " + UpdateService.CurrentVersion;
        // The checkbox reads the Run value itself, not AppSettings.AutostartEnabled, so it shows
        // what the registry really holds.
        AutostartCheck.IsChecked = IsAutostartEnabled();
        NativeTunRadio.IsChecked = AppSettings.Current.UseNativeTun;
        CompatibleTunRadio.IsChecked = !AppSettings.Current.UseNativeTun;
        DarkThemeCheck.IsChecked = AppSettings.Current.Theme == "Dark";

        // Posting to Dispatcher.UIThread lets LogsBox be touched whatever thread raises LineAdded.
        LogStore.LineAdded += line => Dispatcher.UIThread.Post(() => AppendLogLine(line));
    }

    private static bool IsAutostartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(RunValueName) is not null;
    }

    private void OnAutostartClick(object? sender, RoutedEventArgs e)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // When the Run key can't be opened, the handler returns before saving, so AutostartEnabled
        // keeps its old value.
        if (key is null) return;
        if (AutostartCheck.IsChecked == true)
        {
            var exe = Environment.ProcessPath;
            // The path is quoted so a path with spaces, such as one under Program Files, is read
            // as a single command.
            if (exe is not null) key.SetValue(RunValueName, $"\"{exe}\"");
        }
        else
        {
            // Passing false makes unchecking harmless when no value was ever written.
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        AppSettings.Current.AutostartEnabled = AutostartCheck.IsChecked == true;
        AppSettings.Save();
    }

    private void OnThemeClick(object? sender, RoutedEventArgs e)
    {
        bool dark = DarkThemeCheck.IsChecked == true;
        AppSettings.Current.Theme = dark ? "Dark" : "Light";
        AppSettings.Save();
        if (Avalonia.Application.Current is not null)
            Avalonia.Application.Current.RequestedThemeVariant = dark
                ? Avalonia.Styling.ThemeVariant.Dark
                : Avalonia.Styling.ThemeVariant.Light;
    }

    private void OnVpnEngineClick(object? sender, RoutedEventArgs e)
    {
        AppSettings.Current.UseNativeTun = NativeTunRadio.IsChecked == true;
        AppSettings.Save();
    }

    private void OnToggleLogsClick(object? sender, RoutedEventArgs e)
    {
        LogsPanel.IsVisible = !LogsPanel.IsVisible;
        if (LogsPanel.IsVisible)
            LogsBox.Text = string.Concat(LogStore.Snapshot().Select(line => line + "\n"));
    }

    private void AppendLogLine(string line)
    {
        if (!LogsPanel.IsVisible) return;
        LogsBox.Text += line + "\n";
    }

    private async void OnCheckUpdateClick(object? sender, RoutedEventArgs e)
    {
        // Disabling the button during the await keeps a second check from starting before the
        // first finishes.
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.IsVisible = true;
        UpdateStatusText.Text = "Проверяем…";
        string? version = await UpdateService.CheckAsync();
        // A null version means no newer release, and the message then depends on whether the app
        // is installed.
        UpdateStatusText.Text = (version != null)
            ? $"Доступна версия {version} — кнопка «Обновить» появится на главном экране"
            : (UpdateService.IsInstalled ? "У вас последняя версия" : "Обновления доступны только в установленной версии");
        CheckUpdateButton.IsEnabled = true;
    }

    private void OnFaqClick(object? sender, RoutedEventArgs e) => OpenUrl($"{SiteBaseUrl}/faq");
    private void OnSupportClick(object? sender, RoutedEventArgs e) => OpenUrl($"{SiteBaseUrl}/support");

    /// <summary>
    /// With UseShellExecute set, the system opens the URL in its default handler rather than
    /// treating it as an executable.
    /// </summary>
    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void OnResetClick(object? sender, RoutedEventArgs e)
    {
        SessionStore.Clear();
        SavedLinkStore.Clear();
        SystemProxy.Disable();
        // Clearing first leaves the note below as the only log line.
        LogStore.Clear();
        LogStore.Add("[app] выполнен выход из аккаунта и удалена сохранённая ссылка. Перезапустите приложение, чтобы применить полностью.");
    }
}
