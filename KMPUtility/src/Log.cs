/*
 * The shared log of every part: timestamped lines appended to servicelog.txt beside the running
 * program. LogMessage always writes, InfoLogMessage from level 1 up and DebugLogMessage from
 * level 2 up; lines are buffered until a forced flush or the end of the process.
 */
using System;
using System.IO;

namespace KMPUtility
{
    public static class Log
    {
        private static readonly object sync = new object();
        private static int logLevel;
        private static StreamWriter writer;

        public static void setLogLevel(int level)
        {
            logLevel = level;
        }

        public static void LogMessage(string message, bool forceFlush = false)
        {
            lock (sync)
            {
                if (writer == null)
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servicelog.txt");
                    writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => { lock (sync) writer.Flush(); };
                }
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
                if (forceFlush)
                    writer.Flush();
            }
        }

        public static void InfoLogMessage(string message)
        {
            if (logLevel >= 1)
                LogMessage(message);
        }

        public static void DebugLogMessage(string message)
        {
            if (logLevel >= 2)
                LogMessage(message);
        }
    }
}
