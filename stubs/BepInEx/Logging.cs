// Stand-in for BepInEx 5 (the mod loader): ManualLogSource, a named log source, and Logger, where
// every logged line ends up. Lines keeps them in order so a test can read them; the host adds its
// own output (the example's console) to Listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // The loader's own line format: "[Info   :  Footpath] message".
            Logger.Write($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();
        public static readonly List<Action<string>> Listeners = new List<Action<string>>();

        internal static void Write(string line)
        {
            Lines.Add(line);
            foreach (var listener in Listeners) listener(line);
        }
    }
}
