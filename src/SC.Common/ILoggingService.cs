/*
 * Defines a logging interface and its one implementation, which forwards each call unchanged to
 * the shared Logger singleton. LoggingModule binds the interface to this class, so code can
 * receive the logger by injection; formatting and level filtering happen in Logger.
 */
using System;

namespace SC.Common
{
    public interface ILoggingService
    {
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        /// <summary>
        /// The exception is passed separately so that log4net records it next to the formatted
        /// message.
        /// </summary>
        void Error(Exception exception, string format, params object[] args);
    }

    public class LoggingService : ILoggingService
    {
        public void Debug(string format, params object[] args)
        {
            Logger.Instance.Debug(format, args);
        }

        public void Info(string format, params object[] args)
        {
            Logger.Instance.Info(format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Logger.Instance.Warn(format, args);
        }

        public void Error(string format, params object[] args)
        {
            Logger.Instance.Error(format, args);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            Logger.Instance.Error(exception, format, args);
        }
    }
}
