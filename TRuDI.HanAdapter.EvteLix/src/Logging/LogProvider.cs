/*
 * Provides a logger that writes timestamped lines with level and logger name to standard error.
 * For creates a StandardErrorLog per call, named after the type's full name. The extension methods
 * each fix a level and pass the message, an optional exception and format arguments to its one Log
 * method.
 */
using System;

namespace TRuDI.HanAdapter.EvteLix.Logging
{
    internal static class LogProvider
    {
        public static ILog For<T>() => new StandardErrorLog(typeof(T).FullName);

        /// <summary>
        /// Writes lines to standard error with level and logger name, from Debug up; a message is
        /// formatted only when arguments are passed.
        /// </summary>
        private class StandardErrorLog : ILog
        {
            private readonly string name;

            public StandardErrorLog(string name)
            {
                this.name = name;
            }

            public bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters)
            {
                // Levels below Debug are dropped and return false; Debug and above return true
                // whether or not anything is written.
                if (logLevel < LogLevel.Debug)
                {
                    return false;
                }

                if (messageFunc != null)
                {
                    // A message is formatted only when arguments are passed, so a message with
                    // braces but no arguments is written unchanged.
                    var message = formatParameters == null || formatParameters.Length == 0 ? messageFunc() : string.Format(messageFunc(), formatParameters);
                    // An exception is appended on the next line using its ToString, which includes
                    // the stack trace.
                    Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {logLevel.ToString().ToUpperInvariant()} {name}: {message}{(exception == null ? "" : Environment.NewLine + exception)}");
                }

                return true;
            }
        }
    }

    internal static class LogExtensions
    {
        /// <summary>
        /// Debug and DebugFormat behave the same: both format only when arguments are passed.
        /// </summary>
        public static void Debug(this ILog logger, string message, params object[] args) => logger.Log(LogLevel.Debug, () => message, null, args);

        public static void DebugFormat(this ILog logger, string message, params object[] args) => logger.Log(LogLevel.Debug, () => message, null, args);

        /// <summary>
        /// The exception variants differ from the plain ones only in passing the exception to be
        /// appended.
        /// </summary>
        public static void DebugException(this ILog logger, string message, Exception exception, params object[] args) => logger.Log(LogLevel.Debug, () => message, exception, args);

        public static void Info(this ILog logger, string message, params object[] args) => logger.Log(LogLevel.Info, () => message, null, args);

        public static void InfoException(this ILog logger, string message, Exception exception, params object[] args) => logger.Log(LogLevel.Info, () => message, exception, args);

        public static void Warn(this ILog logger, string message, params object[] args) => logger.Log(LogLevel.Warn, () => message, null, args);

        /// <summary>
        /// WarnFormat is the same as Warn.
        /// </summary>
        public static void WarnFormat(this ILog logger, string message, params object[] args) => logger.Log(LogLevel.Warn, () => message, null, args);

        public static void Error(this ILog logger, string message, params object[] args) => logger.Log(LogLevel.Error, () => message, null, args);

        public static void ErrorException(this ILog logger, string message, Exception exception, params object[] args) => logger.Log(LogLevel.Error, () => message, exception, args);
    }
}
