// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey) on machines other than
// Windows, where the framework's registry cannot be used. Compiled in only when the build is not on
// Windows. Holds only the members the app calls; the values live in one JSON file,
// LocalApplicationData/GalraRen/registry.json, and every key path counts as present, as the standard
// keys are on Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GalraRen.Desktop.Core;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", writable: false);
}

internal sealed class RegistryKey : IDisposable
{
    private static readonly string FilePath = Path.Combine(AppSettings.Folder, "registry.json");

    private readonly string _path;
    private readonly bool _writable;

    internal RegistryKey(string path, bool writable)
    {
        _path = path;
        _writable = writable;
    }

    public RegistryKey? OpenSubKey(string name, bool writable) => new($@"{_path}\{name}", writable);

    /// <summary>Numbers come back as int, everything else as string; null when the value is absent.</summary>
    public object? GetValue(string name)
    {
        if (!Load().TryGetValue(_path, out var values) || !values.TryGetValue(name, out var value)) return null;
        return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
    }

    public void SetValue(string name, object value)
    {
        var keys = Writable();
        if (!keys.TryGetValue(_path, out var values)) keys[_path] = values = new();
        values[name] = JsonSerializer.SerializeToElement(value);
        Save(keys);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var keys = Writable();
        var removed = keys.TryGetValue(_path, out var values) && values.Remove(name);
        if (!removed && throwOnMissingValue) throw new ArgumentException($"No value named {name}.");
        Save(keys);
    }

    public void Dispose()
    {
    }

    private Dictionary<string, Dictionary<string, JsonElement>> Writable() =>
        _writable ? Load() : throw new UnauthorizedAccessException($"{_path} was opened read-only.");

    private static Dictionary<string, Dictionary<string, JsonElement>> Load() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(FilePath))!
            : new();

    private static void Save(Dictionary<string, Dictionary<string, JsonElement>> keys)
    {
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
    }
}
