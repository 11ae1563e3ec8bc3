using System;
using System.Threading;
using Replay.Logging;

namespace Replay.Common.Diag.Exceptions
{
    /// <summary>
    /// Logs exceptions that nothing in the process caught.
    /// </summary>
    public static class SehHandler
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private static int _registered;

        /// <summary>
        /// Subscribes the logging handler to the current AppDomain's UnhandledException event, once
        /// per AppDomain.
        /// </summary>
        public static void RegisterUnhandledExceptionHandler()
        {
            if (Interlocked.Exchange(ref _registered, 1) == 0)
            {
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _logger.LogException(LogLevel.Fatal, e.ExceptionObject as Exception, "Unhandled exception (terminating: {0}): {1}", e.IsTerminating, e.ExceptionObject);
        }
    }
}
