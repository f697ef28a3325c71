// Stand-in of BepInEx, written from the mod's calls: log sources and the console / LogOutput.log listeners.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public class ManualLogSource
{
    public string SourceName { get; }

    /// <summary>
    /// Each source made here joins Logger.Sources as it is constructed, unlike BepInEx, where a
    /// ManualLogSource made with new is heard only once it is added to Logger.Sources, as
    /// Logger.CreateLogSource does.
    /// </summary>
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
        lock (Logger.Sources) Logger.Sources.Add(this);
    }

    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString() ?? "null");
    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

public static class Logger
{
    private static readonly object Lock = new();
    private static bool _started;
    private static StreamWriter _disk;

    public static List<ManualLogSource> Sources { get; } = new();
    internal static readonly ManualLogSource BepInExLog = new ManualLogSource("BepInEx");
    internal static readonly ManualLogSource UnityLog = new ManualLogSource("Unity Log");

    // the listeners of every line: (level, source name, message); Start adds the console and LogOutput.log ones
    public static event Action<LogLevel, string, string> LogEvent;

    public static string Format(LogLevel level, string source, string message)
        => $"[{level,-7}:{source,10}] {message}";

    internal static void Write(LogLevel level, string source, string message)
    {
        lock (Lock) LogEvent?.Invoke(level, source, message);
    }

    // host side: listeners are added once per process; LogOutput.log is opened anew (truncated) each time
    public static void Start(string logOutputPath)
    {
        lock (Lock)
        {
            if (!_started)
            {
                _started = true;
                LogEvent += (level, source, message) => Console.Out.WriteLine(Format(level, source, message));
                LogEvent += (level, source, message) => _disk?.WriteLine(Format(level, source, message));
                Application.logMessageReceived += OnUnityLog;
            }
            _disk?.Dispose();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logOutputPath)));
            _disk = new StreamWriter(new FileStream(logOutputPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
    }

    private static void OnUnityLog(string condition, string stackTrace, LogType type)
    {
        LogLevel level = type switch
        {
            LogType.Error or LogType.Exception or LogType.Assert => LogLevel.Error,
            LogType.Warning => LogLevel.Warning,
            _ => LogLevel.Info,
        };
        string text = condition;
        if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) text += "\n" + stackTrace;
        UnityLog.Log(level, text);
    }
}
