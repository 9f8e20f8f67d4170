// Stands in for BepInEx.Logging: log sources, the static Logger hub, listeners and a console listener.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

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

    public partial class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString()
        {
            // BepInEx right-aligns the source name in ten characters; this stub writes it
            // unpadded.
            return string.Format("[{0,-7}:{1}] {2}", Level, Source != null ? Source.SourceName : "", Data);
        }
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public partial class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            var handler = LogEvent;
            if (handler != null) handler(this, new LogEventArgs(data, level, this));
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }

    /// <summary>Sources added here have their log events passed on to every listener.</summary>
    public partial class LogSourceCollection : Collection<ILogSource>
    {
        protected override void InsertItem(int index, ILogSource item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            item.LogEvent += Logger.Dispatch;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, ILogSource item)
        {
            this[index].LogEvent -= Logger.Dispatch;
            item.LogEvent += Logger.Dispatch;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].LogEvent -= Logger.Dispatch;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var s in this) s.LogEvent -= Logger.Dispatch;
            base.ClearItems();
        }
    }

    public static partial class Logger
    {
        static readonly object Lock = new object();
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new LogSourceCollection();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            // Logging can come from other threads (file watchers); listeners are called one at a time.
            lock (Lock)
            {
                var listeners = new List<ILogListener>(Listeners);
                foreach (var l in listeners)
                {
                    try { l.LogEvent(sender, e); }
                    catch (Exception ex) { Console.Error.WriteLine("Log listener " + l.GetType().Name + " failed: " + ex.Message); }
                }
            }
        }
    }

    /// <summary>Prints each log event as a line on the process's stdout: "[Info   :Ravenview] text".</summary>
    public partial class ConsoleLogListener : ILogListener
    {
        public LogLevel DisplayedLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLevels) == 0) return;
            // BepInEx's console listener writes through its own console manager and colours each
            // line by level; this one prints plain text to Console.Out.
            Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }
}
