// Stands in for BepInEx's logging: a named log source that prints to the console and keeps
// every line written so the host can read it.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public class ManualLogSource
{
    private static readonly List<string> lines = new();

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    // Every line written by any source, in order.
    public static IReadOnlyList<string> Lines => lines;

    public void LogInfo(object data) => Write("Info   ", data);

    public void LogWarning(object data) => Write("Warning", data);

    private void Write(string level, object data)
    {
        var line = $"[{level}:{SourceName,10}] {data}";
        lock (lines)
        {
            lines.Add(line);
        }
        Console.WriteLine(line);
    }
}
