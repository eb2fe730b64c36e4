// Stand-in for BepInEx.Logging (BepInEx 5): log sources writing "[Level  :Source] message" to the engine's output and BepInEx/LogOutput.log.
using System;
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

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; protected set; }

        public LogLevel Level { get; protected set; }

        public ManualLogSource Source { get; protected set; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        private static StreamWriter _diskLog;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            // This stub writes every line itself, to the engine output (or the console) and the
            // disk log. In BepInEx, ManualLogSource only raises LogEvent, and registered listeners
            // do the writing.
            var args = new LogEventArgs(data, level, this);
            string line = args.ToString();
            (UnityEngine.EngineHost.Output ?? Console.Out).WriteLine(line);
            _diskLog?.WriteLine(line);
            LogEvent?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        internal static void OpenDiskLog(string path)
        {
            _diskLog?.Dispose();
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _diskLog = new StreamWriter(stream) { AutoFlush = true };
        }
    }
}
