/*
 * Times a block of work for the log. Construction writes a "Start" line and starts a stopwatch,
 * and Dispose writes the matching "End" line with the elapsed milliseconds at the same level, so
 * it is meant for a using statement.
 */
using System;
using System.Diagnostics;
using SC.Common.LINQ2Log4Net;

namespace SC.Common
{
    public class ExecutionLog : IDisposable
    {
        private readonly string message;
        private readonly LogLevelType level;
        private readonly Stopwatch stopwatch;

        public ExecutionLog(string message)
            : this(message, LogLevelType.INFO)
        {
        }

        public ExecutionLog(string message, LogLevelType level)
        {
            this.message = message;
            this.level = level;
            Logger.Instance.Log(level, "Start: {0}", message);
            stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            stopwatch.Stop();
            Logger.Instance.Log(level, "End: {0} ({1} ms)", message, stopwatch.ElapsedMilliseconds);
        }
    }
}
