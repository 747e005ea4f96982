// Stand-in for BepInEx 5's logging (BepInEx.Logging): log sources, the console and LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
    }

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

        /// <summary>The line as the console and LogOutput.log show it: <c>[Level:Source] message</c>.</summary>
        public override string ToString() => $"[{Level}:{Source.SourceName}] {Data}";
    }

    /// <summary>Writes every logged line to the console and to BepInEx/LogOutput.log under
    /// <see cref="Paths.GameRootPath"/> (emptied when the process first writes to it, and following the root if
    /// the host moves it), then raises <see cref="LineLogged"/>.</summary>
    public static class Logger
    {
        private static readonly HashSet<string> Started = new HashSet<string>();
        private static readonly object Lock = new object();
        private static StreamWriter _writer;
        private static string _path;

        /// <summary>Raised for every line after it is written, for tests that read the log.</summary>
        public static event Action<LogEventArgs> LineLogged;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(LogEventArgs args)
        {
            string line = args.ToString();
            Console.WriteLine(line);
            lock (Lock)
            {
                string path = Paths.LogOutputPath;
                if (path != _path)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    _writer = new StreamWriter(path, append: !Started.Add(path)) { AutoFlush = true };
                    _path = path;
                }
                _writer.WriteLine(line);
            }
            LineLogged?.Invoke(args);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Logger.Dispatch(new LogEventArgs(data, level, this));

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
