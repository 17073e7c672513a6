// Replacement for the missing SyncLib library: its debug log, kept in memory.
using System;
using System.Collections.Concurrent;

namespace SyncLib.Debug
{
    public static class DTrace
    {
        private static readonly ConcurrentQueue<string> entries = new ConcurrentQueue<string>();

        public static void Log(string category, string message)
        {
            entries.Enqueue(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, category, message));
        }

        internal static string Text => string.Join("\n", entries);
    }
}
