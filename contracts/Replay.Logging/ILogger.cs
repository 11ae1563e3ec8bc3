/*
 * Declares logging at the six LogLevel severities. Log and LogException take the level as an
 * argument, while the named methods fix it, and the Exception variants attach an exception to the
 * message.
 */
using System;

namespace Replay.Logging
{
    /// <summary>
    /// Writes formatted messages of one logger name. The message is a composite format string
    /// filled with the arguments.
    /// </summary>
    public interface ILogger
    {
        void Log(LogLevel level, string message, params object[] args);

        /// <summary>
        /// Lets a caller choose the level at run time and still attach an exception, Fatal
        /// included.
        /// </summary>
        void LogException(LogLevel level, Exception exception, string message, params object[] args);

        void Trace(string message, params object[] args);

        void Debug(string message, params object[] args);

        void Info(string message, params object[] args);

        void Warn(string message, params object[] args);

        void Error(string message, params object[] args);

        /// <summary>
        /// Fatal has no exception-taking shortcut below, so a fatal error with an exception goes
        /// through LogException with LogLevel.Fatal.
        /// </summary>
        void Fatal(string message, params object[] args);

        void TraceException(Exception exception, string message, params object[] args);

        void DebugException(Exception exception, string message, params object[] args);

        void InfoException(Exception exception, string message, params object[] args);

        void WarnException(Exception exception, string message, params object[] args);

        void ErrorException(Exception exception, string message, params object[] args);
    }
}
