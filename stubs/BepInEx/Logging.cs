// Stand-in for BepInEx's logging: log sources, listeners and the console listener.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class LogLevelExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ConsoleColor GetConsoleColor(this LogLevel level) =>
            (level & LogLevel.Fatal) != 0 ? ConsoleColor.Red
            : (level & LogLevel.Error) != 0 ? ConsoleColor.DarkRed
            : (level & LogLevel.Warning) != 0 ? ConsoleColor.Yellow
            : (level & LogLevel.Message) != 0 ? ConsoleColor.White
            : (level & LogLevel.Debug) != 0 ? ConsoleColor.DarkGray
            : ConsoleColor.Gray;
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Writes each log line to standard output, in the colour of its level.</summary>
    public class ConsoleLogListener : ILogListener
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Every level is written here, whereas BepInEx's console listener drops levels outside
            // its configured display filter.
            lock (Console.Out)
            {
                Console.ForegroundColor = eventArgs.Level.GetConsoleColor();
                Console.Out.WriteLine(eventArgs.ToString());
                Console.ResetColor();
            }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        /// <summary>
        /// The list starts with a console listener here, whereas in BepInEx it starts empty and the
        /// loader adds listeners according to its settings.
        /// </summary>
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        internal static readonly ManualLogSource Internal = CreateLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (var l in listeners)
            {
                try { l.LogEvent(sender, args); }
                catch (Exception e) { Console.Error.WriteLine("Log listener failed: " + e.Message); }
            }
        }
    }
}
