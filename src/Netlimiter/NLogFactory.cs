namespace Netlimiter
{
    using System;
    using Microsoft.Extensions.Logging;
    using NLog;
    using ILogger = Microsoft.Extensions.Logging.ILogger;

    /// <summary>
    /// A factory for NLog loggers.
    /// </summary>
    /// <seealso cref="Microsoft.Extensions.Logging.ILoggerFactory" />
    internal class NLogFactory : ILoggerFactory
    {
        /// <summary>
        /// Adds the provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public void AddProvider(ILoggerProvider provider)
        {
        }

        /// <summary>
        /// Creates a new <see cref="T:Microsoft.Extensions.Logging.ILogger" /> instance.
        /// </summary>
        /// <param name="categoryName">The category name for messages produced by the logger.</param>
        /// <returns>
        /// The <see cref="T:Microsoft.Extensions.Logging.ILogger" />.
        /// </returns>
        public ILogger CreateLogger(string categoryName)
        {
            // Each call builds a new wrapper; NLog returns the logger registered under
            // categoryName, so wrappers with the same category write to the same NLog logger.
            return new Logger(categoryName);
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A NLog logger.
        /// </summary>
        /// <seealso cref="Microsoft.Extensions.Logging.ILogger" />
        private class Logger : ILogger
        {
            /// <summary>
            /// The dummy disposable
            /// </summary>
            private static DummyDisposable _dummyDisposable = new DummyDisposable();

            /// <summary>
            /// The logger
            /// </summary>
            private NLog.Logger _logger;

            /// <summary>
            /// Initializes a new instance of the <see cref="Logger"/> class.
            /// </summary>
            /// <param name="name">The name.</param>
            public Logger(string name)
            {
                // The category name passed to CreateLogger becomes the NLog logger name, so NLog
                // rules that match on logger name apply to these categories.
                _logger = NLog.LogManager.GetLogger(name);
            }

            /// <summary>
            /// Begins a logical operation scope.
            /// </summary>
            /// <typeparam name="TState">The type of the state.</typeparam>
            /// <param name="state">The identifier for the scope.</param>
            /// <returns>
            /// An IDisposable that ends the logical operation scope on dispose.
            /// </returns>
            public IDisposable BeginScope<TState>(TState state)
            {
                // Scopes are not passed on to NLog. Every caller gets the same shared no-op
                // disposable, so disposing it any number of times has no effect.
                return _dummyDisposable;
            }

            /// <summary>
            /// Checks if the given <paramref name="logLevel" /> is enabled.
            /// </summary>
            /// <param name="logLevel">level to be checked.</param>
            /// <returns>
            ///   <c>true</c> if enabled.
            /// </returns>
            public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
            {
                // The level is converted on every call. None maps to Off, so asking whether None
                // is enabled goes to NLog as a check on Off.
                return _logger.IsEnabled(ConvertLogLevel(logLevel));
            }

            /// <summary>
            /// Writes a log entry.
            /// </summary>
            /// <typeparam name="TState">The type of the object to be written.</typeparam>
            /// <param name="logLevel">Entry will be written on this level.</param>
            /// <param name="eventId">Id of the event.</param>
            /// <param name="state">The entry to be written. Can be also an object.</param>
            /// <param name="exception">The exception related to this entry.</param>
            /// <param name="formatter">Function to create a <c>string</c> message of the <paramref name="state" /> and <paramref name="exception" />.</param>
            public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // The level is converted once and reused for both the enabled check and the write,
                // so the two always agree.
                NLog.LogLevel nLogLevel = ConvertLogLevel(logLevel);
                // The formatter runs only if NLog accepts the level, so a disabled level never
                // builds the message string.
                if (_logger.IsEnabled(nLogLevel))
                {
                    // The exception is passed to NLog separately from the formatted text, so NLog
                    // layouts can still render the exception themselves.
                    _logger.Log(nLogLevel, exception, formatter(state, exception));
                }
            }

            /// <summary>
            /// Converts the log level.
            /// </summary>
            /// <param name="logLevel">The log level.</param>
            /// <returns></returns>
            private static NLog.LogLevel ConvertLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
            {
                // One-to-one mapping between the two level sets. Information becomes Info, Warning
                // becomes Warn, and Critical becomes Fatal.
                switch (logLevel)
                {
                    case Microsoft.Extensions.Logging.LogLevel.Trace:
                        return NLog.LogLevel.Trace;
                    case Microsoft.Extensions.Logging.LogLevel.Debug:
                        return NLog.LogLevel.Debug;
                    case Microsoft.Extensions.Logging.LogLevel.Information:
                        return NLog.LogLevel.Info;
                    case Microsoft.Extensions.Logging.LogLevel.Warning:
                        return NLog.LogLevel.Warn;
                    case Microsoft.Extensions.Logging.LogLevel.Error:
                        return NLog.LogLevel.Error;
                    case Microsoft.Extensions.Logging.LogLevel.Critical:
                        return NLog.LogLevel.Fatal;
                    case Microsoft.Extensions.Logging.LogLevel.None:
                        return NLog.LogLevel.Off;
                    default:
                        break;
                }
                // Any value outside the defined enum, such as a cast integer like 42, is logged at
                // Debug instead of throwing.
                return NLog.LogLevel.Debug;
            }
        }

        /// <seealso cref="System.IDisposable" />
        private class DummyDisposable : IDisposable
        {
            /// <summary>
            /// Releases unmanaged and - optionally - managed resources.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
