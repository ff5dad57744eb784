/*
 * Stand-in for the mod loader's logging: LogLevel, ManualLogSource and the static Logger that
 * creates sources. Every line is written to the console as `[Level:Source] message` and kept in
 * Logger.Lines (oldest first) so tests can read what was logged; Logger.ClearLines() empties it.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug
}

public static class Logger
{
    private static readonly List<string> KeptLines = new List<string>();

    /// <summary>A copy of every line written so far, as `[Level:Source] message`.</summary>
    public static IReadOnlyList<string> Lines
    {
        get { lock (KeptLines) return KeptLines.ToArray(); }
    }

    public static void ClearLines()
    {
        lock (KeptLines) KeptLines.Clear();
    }

    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

    internal static void Write(LogLevel level, string source, object data)
    {
        string line = $"[{level}:{source}] {data}";
        lock (KeptLines) KeptLines.Add(line);
        Console.WriteLine(line);
    }
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
