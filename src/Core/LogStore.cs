using System;
using System.Collections.Generic;

namespace GalraRen.Desktop.Core;

/// <summary>
/// The technical log shown in Settings, kept in memory. Safe from any thread; LineAdded is raised on
/// the thread that added the line, outside the lock.
/// </summary>
public static class LogStore
{
    private static readonly List<string> Lines = new();

    public static event Action<string>? LineAdded;

    public static void Add(string line)
    {
        lock (Lines) Lines.Add(line);
        LineAdded?.Invoke(line);
    }

    public static void Clear()
    {
        lock (Lines) Lines.Clear();
    }

    public static string[] Snapshot()
    {
        lock (Lines) return Lines.ToArray();
    }
}
