// Stand-in for BepInEx.Logging: not BepInEx itself. Every line goes to the console and to Host.Lines.
using System;

namespace BepInEx.Logging;

/// <summary>
/// BepInEx's LogLevel also has None, Fatal, Message, Debug and All; only these three are kept here.
/// </summary>
public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }
    public LogLevel Level { get; }
    public ManualLogSource Source { get; }

    public override string ToString() => $"[{Level}:{Source.SourceName}] {Data}";
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public string SourceName { get; }
    public event EventHandler<LogEventArgs> LogEvent;

    public void Log(LogLevel level, object data)
    {
        var args = new LogEventArgs(data, level, this);
        Console.WriteLine(args);
        HostStandIn.Host.Lines.Add(data?.ToString() ?? "");
        LogEvent?.Invoke(this, args);
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
