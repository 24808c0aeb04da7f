using System.IO;

namespace GalraRen.Desktop.Core;

/// <summary>
/// The remembered session token, kept in a file in the app's data folder so the next start signs in
/// by itself.
/// </summary>
public static class SessionStore
{
    private static readonly string FilePath = Path.Combine(AppSettings.Folder, "session");

    /// <summary>The saved token, or null when no session is remembered.</summary>
    public static string? Load() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    public static void Save(string token)
    {
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(FilePath, token);
    }

    public static void Clear() => File.Delete(FilePath);
}
