using System.IO;

namespace GalraRen.Desktop.Core;

/// <summary>The saved subscription link, in a file beside the session's.</summary>
public static class SavedLinkStore
{
    private static readonly string FilePath = Path.Combine(AppSettings.Folder, "subscription-link");

    public static void Clear() => File.Delete(FilePath);
}
