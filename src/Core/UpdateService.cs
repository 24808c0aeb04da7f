using System;
using System.Threading.Tasks;
using Velopack;

namespace GalraRen.Desktop.Core;

/// <summary>
/// Updates through Velopack. Only an installed copy knows its Velopack version and can update; a copy
/// run from a build folder shows the assembly version and never asks the server.
/// </summary>
public static class UpdateService
{
    private const string UpdateUrl = "https://vpnclient.example/updates";

    private static readonly UpdateManager Manager = new(UpdateUrl);

    public static bool IsInstalled => Manager.IsInstalled;

    public static string CurrentVersion =>
        Manager.CurrentVersion?.ToString() ?? typeof(UpdateService).Assembly.GetName().Version!.ToString(3);

    /// <summary>The newer version, or null when there is none, the copy is not installed or the check failed.</summary>
    public static async Task<string?> CheckAsync()
    {
        if (!IsInstalled) return null;
        try
        {
            var update = await Manager.CheckForUpdatesAsync();
            return update?.TargetFullRelease.Version.ToString();
        }
        catch (Exception e)
        {
            LogStore.Add($"[update] проверка обновлений не удалась: {e.Message}");
            return null;
        }
    }
}
