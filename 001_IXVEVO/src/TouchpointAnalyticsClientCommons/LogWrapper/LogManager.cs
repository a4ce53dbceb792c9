/*
 * Wraps log4net loggers in the client's ILog. GetLogger by type asks log4net for that type's
 * logger. GetLogger by name uses the repository of this assembly. Each call makes a new wrapper,
 * and the wrapper forwards each call to the log4net method of the same level. Shutdown calls
 * log4net's own shutdown.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Hands out loggers that write through log4net.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(string name)
        {
            // Loggers made by name come from this assembly's repository, so they follow whatever
            // configuration that repository was given.
            return new Log4NetLogger(log4net.LogManager.GetLogger(typeof(LogManager).Assembly, name));
        }

        public static ILog GetLogger(Type type)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(type));
        }

        public static void Shutdown()
        {
            log4net.LogManager.Shutdown();
        }

        private sealed class Log4NetLogger : ILog
        {
            /// <summary>
            /// Every ILog method of the wrapper is passed on to this logger.
            /// </summary>
            private readonly log4net.ILog _log;

            public Log4NetLogger(log4net.ILog log)
            {
                _log = log;
            }

            public void Debug(object message) => _log.Debug(message);
            public void Debug(object message, Exception exception) => _log.Debug(message, exception);
            /// <summary>
            /// The Format overloads format the text here and hand log4net the finished string.
            /// </summary>
            public void DebugFormat(string format, params object[] args) => _log.Debug(Format(format, args));
            public void Info(object message) => _log.Info(message);
            public void Info(object message, Exception exception) => _log.Info(message, exception);
            public void InfoFormat(string format, params object[] args) => _log.Info(Format(format, args));
            public void Warn(object message) => _log.Warn(message);
            public void Warn(object message, Exception exception) => _log.Warn(message, exception);
            public void WarnFormat(string format, params object[] args) => _log.Warn(Format(format, args));
            public void Error(object message) => _log.Error(message);
            public void Error(object message, Exception exception) => _log.Error(message, exception);
            public void ErrorFormat(string format, params object[] args) => _log.Error(Format(format, args));
            public void Fatal(object message) => _log.Fatal(message);
            public void Fatal(object message, Exception exception) => _log.Fatal(message, exception);

            // A message without arguments is written as it is, so braces in it do not throw.
            private static string Format(string format, object[] args)
            {
                // For example, DebugFormat("took {0} ms", 12) writes "took 12 ms". With no
                // arguments, "took {0} ms" is written unchanged. A format string with bad braces
                // still throws FormatException once arguments are given.
                return args == null || args.Length == 0 ? format : string.Format(format, args);
            }
        }
    }
}
