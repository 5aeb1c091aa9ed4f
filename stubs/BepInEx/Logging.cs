// Stand-in for the BepInEx mod loader's logging (BepInEx.dll): named log sources whose lines go to
// the console as "[Info   :Odin's Eye] text" and are kept so a host or test can read what was logged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>The line as the console shows it.</summary>
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>A named source of log lines, as each plugin's Logger is.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            Logger.Write(e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Where every source's lines end up: the console, and a list the host can read.</summary>
    public static class Logger
    {
        static readonly List<LogEventArgs> s_entries = new List<LogEventArgs>();

        /// <summary>Levels written to stdout; as BepInEx's console, all but Debug. None silences it.</summary>
        public static LogLevel ConsoleLevels = LogLevel.All & ~LogLevel.Debug;

        /// <summary>The loader's own source, for what it says about loading and config files.</summary>
        internal static readonly ManualLogSource Loader = new ManualLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>Every line logged since the start, all levels.</summary>
        public static LogEventArgs[] Entries { get { lock (s_entries) return s_entries.ToArray(); } }

        /// <summary>The same, each as the console shows it.</summary>
        public static string[] Lines => Entries.Select(e => e.ToString()).ToArray();

        internal static void Write(LogEventArgs e)
        {
            lock (s_entries)
            {
                s_entries.Add(e);
                if ((ConsoleLevels & e.Level) != 0) System.Console.Out.WriteLine(e.ToString());
            }
        }
    }
}
