// Stand-in for BepInEx's logging: a source sends each line to every listener in Logger.Listeners;
// the console listener writes "[Level  :Source] text", the disk listener appends to LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        LogLevel LogLevelFilter { get; }
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            lock (Logger.Listeners)
                foreach (var listener in Logger.Listeners)
                    if ((listener.LogLevelFilter & level) != 0) listener.LogEvent(this, args);
        }
        /// <summary>
        /// Only three levels have helpers here; BepInEx also has LogMessage, LogDebug and LogFatal.
        /// </summary>
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// BepInEx takes the console and disk listeners' level filters from its config; here both
        /// pass every level.
        /// </summary>
        public LogLevel LogLevelFilter => LogLevel.All;
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
        public void Dispose() { }
    }

    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter file;
        public DiskLogListener(string path) => file = new StreamWriter(path, false) { AutoFlush = true };
        public LogLevel LogLevelFilter => LogLevel.All;
        public void LogEvent(object sender, LogEventArgs eventArgs) => file.WriteLine(eventArgs);
        public void Dispose() => file.Dispose();
    }
}
