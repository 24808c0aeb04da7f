using System;
using System.IO;
using System.Text.Json;

namespace GalraRen.Desktop.Core;

/// <summary>
/// User preferences, kept in settings.json in the app's data folder. Current is read once, on first
/// use; a missing or unreadable file gives the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>LocalApplicationData/GalraRen; the session and link files sit here too.</summary>
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "GalraRen");

    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    public static AppSettings Current { get; } = Load();

    /// <summary>True for Xray's built-in TUN, false for the compatible tun2socks mode.</summary>
    public bool UseNativeTun { get; set; } = true;

    /// <summary>"Dark" or "Light".</summary>
    public string Theme { get; set; } = "Dark";

    public bool AutostartEnabled { get; set; }

    public static void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Current));
    }

    private static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return new AppSettings();
        }
    }
}
