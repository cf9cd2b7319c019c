/*
 * Wraps one log4net logger as a lazily created, process-wide singleton. The first use of Instance
 * configures log4net from the executable's config file, or with basic console output when that
 * file is absent. LoggingService and ExecutionLog route through it. Most methods format the
 * message only when their level is enabled, then hand it to log4net.
 */
using System;
using System.Configuration;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Core;
using SC.Common.LINQ2Log4Net;

namespace SC.Common
{
    public class Logger
    {
        /// <summary>
        /// Lazy makes creation, and with it the log4net configuration, happen once even when
        /// several threads race on the first call.
        /// </summary>
        private static readonly Lazy<Logger> instance = new Lazy<Logger>(() => new Logger());

        private readonly ILog log;

        private Logger()
        {
            Configure();
            log = LogManager.GetLogger(typeof(Logger));
        }

        public static Logger Instance
        {
            get { return instance.Value; }
        }

        public bool IsDebugEnabled
        {
            get { return log.IsDebugEnabled; }
        }

        private static void Configure()
        {
            var repository = LogManager.GetRepository(typeof(Logger).Assembly);
            string configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            if (File.Exists(configFile))
            {
                XmlConfigurator.Configure(repository, new FileInfo(configFile));
            }
            else
            {
                BasicConfigurator.Configure(repository);
            }
        }

        internal static string Format(string format, object[] args)
        {
            // With no arguments the format is returned as is, so a literal message containing
            // braces such as "{x}" is logged instead of making string.Format throw.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        internal void Log(LogLevelType level, string format, params object[] args)
        {
            // Any level other than Debug is written at Info.
            if (level == LogLevelType.Debug)
            {
                Debug(format, args);
            }
            else
            {
                Info(format, args);
            }
        }

        public void Trace(string format, params object[] args)
        {
            // ILog has no Trace method, so this call goes through the underlying logger. Passing
            // typeof(Logger) makes log4net report the caller, not this wrapper, as the location.
            if (log.Logger.IsEnabledFor(Level.Trace))
            {
                log.Logger.Log(typeof(Logger), Level.Trace, Format(format, args), null);
            }
        }

        public void Debug(string format, params object[] args)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug(Format(format, args));
            }
        }

        public void Info(string format, params object[] args)
        {
            if (log.IsInfoEnabled)
            {
                log.Info(Format(format, args));
            }
        }

        public void Warn(string format, params object[] args)
        {
            if (log.IsWarnEnabled)
            {
                log.Warn(Format(format, args));
            }
        }

        public void Error(string format, params object[] args)
        {
            // Error and Fatal skip the enabled check and always format the message; log4net still
            // drops it when the level is off.
            log.Error(Format(format, args));
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            log.Error(Format(format, args), exception);
        }

        public void Fatal(string format, params object[] args)
        {
            log.Fatal(Format(format, args));
        }
    }
}
