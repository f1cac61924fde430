// Stands in for BepInEx.Logging: ManualLogSource writes "[Level:Source] text" to the console and
// keeps every line in Logger.Lines, so a run (or a test) can read what the mod logged.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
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

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public static class Logger
    {
        private static readonly object _gate = new object();

        /// <summary>Every line logged so far (Unity's Debug included), oldest first.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Add(string line)
        {
            lock (_gate)
            {
                Lines.Add(line);
            }
        }

        /// <summary>A copy of the lines, safe while other threads log.</summary>
        public static List<string> Snapshot()
        {
            lock (_gate)
            {
                return new List<string>(Lines);
            }
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            System.Console.WriteLine(line);
            Logger.Add(line);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }

        public void Dispose() { }
    }
}
