// Stand-in for UnityEngine.Debug: writes to the console, and lets a host read what was logged.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Every line logged, for the host: (type, text).</summary>
        public static event Action<LogType, string> Logged;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
            Logged?.Invoke(type, text);
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
}
