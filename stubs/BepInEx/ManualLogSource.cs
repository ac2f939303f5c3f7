// Stand-in for BepInEx logging: a named log source writing to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);

        public void LogInfo(object data) => Write("Info", data);

        public void LogMessage(object data) => Write("Message", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Gate)
            {
                // This stub prints straight to the console, whereas BepInEx raises LogEvent for
                // its registered log listeners.
                Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
            }
        }
    }
}
