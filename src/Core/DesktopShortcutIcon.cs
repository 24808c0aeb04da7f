/*
 * Copies the embedded icon asset into a per-user local application data folder, then repoints
 * desktop .lnk shortcuts that target GalraRen.Desktop.exe at that file. The icon file is rewritten
 * only when its bytes differ. Shortcuts are read and saved through the WScript.Shell COM object.
 * The shell is notified only if at least one shortcut was saved. Errors are swallowed, both for
 * each shortcut and for the whole routine.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace GalraRen.Desktop.Core;

internal static class DesktopShortcutIcon
{
    private const string IconResource = "avares://GalraRen.Desktop/Assets/galraren.ico";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    public static void Refresh()
    {
        try
        {
            var desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // With no desktop folder, nothing is written, not even the icon copy.
            if (!Directory.Exists(desktopDirectory))
            {
                return;
            }

            var iconPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalraRen",
                "galraren.ico");

            using var stream = AssetLoader.Open(new Uri(IconResource));
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var bytes = buffer.ToArray();

            Directory.CreateDirectory(Path.GetDirectoryName(iconPath)!);
            // Comparing bytes first avoids rewriting an unchanged icon on every launch.
            if (!File.Exists(iconPath)
                || !File.ReadAllBytes(iconPath).AsSpan().SequenceEqual(bytes))
            {
                File.WriteAllBytes(iconPath, bytes);
            }

            // Null here means the ProgID is not registered; the icon file has already been written
            // by then.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return;
            }

            dynamic shell = Activator.CreateInstance(shellType)!;
            var changed = false;

            foreach (var shortcutFile in Directory.EnumerateFiles(desktopDirectory, "*.lnk"))
            {
                try
                {
                    dynamic shortcut = shell.CreateShortcut(shortcutFile);
                    string targetPath = shortcut.TargetPath;
                    // The case-insensitive suffix match accepts the exe in any folder.
                    if (!targetPath.EndsWith("GalraRen.Desktop.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string iconLocation = shortcut.IconLocation;
                    // The trailing comma ensures the whole path matched, so "…\galraren.ico.bak,0"
                    // is not taken as current; any icon index on our path is left alone.
                    if (iconLocation.StartsWith($"{iconPath},", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Index 0 selects the first image in the .ico file.
                    shortcut.IconLocation = $"{iconPath},0";
                    shortcut.Save();
                    changed = true;
                }
                catch
                {
                    // One unreadable shortcut should not stop the app from launching.
                }
            }

            // The notification is skipped when no shortcut was saved.
            if (changed)
            {
                SHChangeNotify(0x08000000, 0, nint.Zero, nint.Zero);
            }
        }
        catch
        {
            // Desktop icon refresh is cosmetic and must never prevent app launch.
        }
    }
}
