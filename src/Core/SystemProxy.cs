using Microsoft.Win32;

namespace GalraRen.Desktop.Core;

/// <summary>The current user's Windows system proxy (the Internet Settings key).</summary>
public static class SystemProxy
{
    private const string SettingsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>Turns the system proxy off; the proxy address stays as it was.</summary>
    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath, writable: true);
        key?.SetValue("ProxyEnable", 0);
    }
}
