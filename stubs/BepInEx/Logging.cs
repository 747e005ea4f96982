// Stand-in for BepInEx 5's logging (BepInEx.Logging): log sources, listeners, the console and LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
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

        /// <summary>The line as the console and LogOutput.log show it: <c>[Level:Source] message</c>.</summary>
        public override string ToString() => $"[{Level}:{Source.SourceName}] {Data}";
    }

    /// <summary>Hands every logged line to the listeners. The console and disk listeners are there from the
    /// start; a host or test adds its own to <see cref="Listeners"/> or subscribes to <see cref="LineLogged"/>.</summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>
        {
            new ConsoleLogListener(),
            new DiskLogListener(),
        };

        /// <summary>Raised for every line after the listeners, for tests that read the log.</summary>
        public static event Action<LogEventArgs> LineLogged;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            foreach (ILogListener listener in new List<ILogListener>(Listeners))
                listener.LogEvent(sender, args);
            LineLogged?.Invoke(args);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Dispatch(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>Writes to BepInEx/LogOutput.log under <see cref="Paths.GameRootPath"/>, emptied when the
    /// process first writes to it, and follows the root if the host moves it.</summary>
    public class DiskLogListener : ILogListener
    {
        private static readonly HashSet<string> Started = new HashSet<string>();
        private readonly object _lock = new object();
        private StreamWriter _writer;
        private string _path;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_lock)
            {
                string path = Paths.LogOutputPath;
                if (path != _path)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    _writer = new StreamWriter(path, append: !Started.Add(path)) { AutoFlush = true };
                    _path = path;
                }
                _writer.WriteLine(eventArgs.ToString());
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
                _path = null;
            }
        }
    }
}
