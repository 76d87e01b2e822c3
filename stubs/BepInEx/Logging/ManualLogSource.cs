// Working replacement of BepInEx's ManualLogSource: writes "[Level: Source] text" lines to standard output and to the host's listeners.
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

        /// <summary>Raised with every formatted line, so a host or test can read the log.</summary>
        public static event Action<string> LineWritten;

        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogMessage(object data) => Write("Message", data);

        public void LogInfo(object data) => Write("Info", data);

        internal static void ClearListeners()
        {
            LineWritten = null;
        }

        private void Write(string level, object data)
        {
            var line = $"[{level}: {SourceName}] {data}";
            // One lock keeps lines whole when a background thread logs too.
            lock (Gate)
            {
                Console.WriteLine(line);
                LineWritten?.Invoke(line);
            }
        }
    }
}
