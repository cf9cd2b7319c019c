/*
 * Ninject module, kept as a single lazily created instance, that binds ILoggingService to
 * LoggingService in singleton scope, so every injection shares one forwarding object.
 */
using System;
using Ninject.Modules;

namespace SC.Common
{
    public sealed class LoggingModule : NinjectModule
    {
        private static readonly Lazy<LoggingModule> instance = new Lazy<LoggingModule>(() => new LoggingModule());

        private LoggingModule()
        {
        }

        public static LoggingModule Instance
        {
            get { return instance.Value; }
        }

        public override void Load()
        {
            Bind<ILoggingService>().To<LoggingService>().InSingletonScope();
        }
    }
}
