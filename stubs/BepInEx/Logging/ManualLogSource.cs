// Stand-in for BepInEx's logging (BepInEx.Logging): ManualLogSource, LogLevel, and Logger where the host listens.
using System;

namespace BepInEx.Logging
{
  public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

  public class ManualLogSource
  {
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }
    public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
  }

  // Host: `Logger.LogEvent += (source, level, data) => Console.WriteLine($"[{level}:{source.SourceName}] {data}");`
  // receives every line of every source.
  public static class Logger
  {
    public static event Action<ManualLogSource, LogLevel, object> LogEvent;
    internal static void Write(ManualLogSource source, LogLevel level, object data) => LogEvent?.Invoke(source, level, data);
  }
}
