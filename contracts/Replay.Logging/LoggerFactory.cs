/*
 * Creates loggers that write to System.Diagnostics.Trace, a new TraceLogger for each request. A
 * logger is named from a string, from a type's full name, or from the declaring type of the method
 * one stack frame above the call. Every logger formats its message with the invariant culture,
 * appends any exception and writes the text with no level filtering.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Replay.Logging
{
    /// <summary>
    /// Hands out loggers that write to System.Diagnostics.Trace.
    /// </summary>
    public class LoggerFactory
    {
        /// <summary>
        /// The shared instance that the static GetLogger() goes through.
        /// </summary>
        public static LoggerFactory Instance { get; } = new LoggerFactory();

        /// <summary>
        /// A logger named after the class whose static or instance initializer calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILogger GetCurrentClassLogger()
        {
            // Frame 1 is the method that called this one, and NoInlining keeps this method a frame
            // of its own so that index holds.
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            // A frame with no method or declaring type yields the name "Unknown".
            return GetLogger(type?.FullName ?? "Unknown");
        }

        public ILogger GetLogger(string name)
        {
            return new TraceLogger(name);
        }

        /// <summary>
        /// A null type throws NullReferenceException when FullName is read.
        /// </summary>
        public ILogger GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        /// <summary>
        /// The static counterpart of GetCurrentClassLogger, reaching the same kind of name through
        /// Instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetLogger()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return Instance.GetLogger(type?.FullName ?? "Unknown");
        }

        private sealed class TraceLogger : ILogger
        {
            private readonly string _name;

            public TraceLogger(string name)
            {
                _name = name;
            }

            public void Log(LogLevel level, string message, params object[] args)
            {
                Write(level, null, message, args);
            }

            public void LogException(LogLevel level, Exception exception, string message, params object[] args)
            {
                Write(level, exception, message, args);
            }

            public void Trace(string message, params object[] args) => Write(LogLevel.Trace, null, message, args);

            public void Debug(string message, params object[] args) => Write(LogLevel.Debug, null, message, args);

            public void Info(string message, params object[] args) => Write(LogLevel.Info, null, message, args);

            public void Warn(string message, params object[] args) => Write(LogLevel.Warn, null, message, args);

            public void Error(string message, params object[] args) => Write(LogLevel.Error, null, message, args);

            public void Fatal(string message, params object[] args) => Write(LogLevel.Fatal, null, message, args);

            public void TraceException(Exception exception, string message, params object[] args) => Write(LogLevel.Trace, exception, message, args);

            public void DebugException(Exception exception, string message, params object[] args) => Write(LogLevel.Debug, exception, message, args);

            public void InfoException(Exception exception, string message, params object[] args) => Write(LogLevel.Info, exception, message, args);

            public void WarnException(Exception exception, string message, params object[] args) => Write(LogLevel.Warn, exception, message, args);

            public void ErrorException(Exception exception, string message, params object[] args) => Write(LogLevel.Error, exception, message, args);

            /// <summary>
            /// All thirteen ILogger methods end here, and every level is written.
            /// </summary>
            private void Write(LogLevel level, Exception exception, string message, object[] args)
            {
                string text;
                try
                {
                    // Without arguments the message is written verbatim, so braces need no
                    // escaping. For example, Info("{0}+{1}", 1) throws FormatException for the
                    // missing index 1.
                    text = args == null || args.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, args);
                }
                catch (FormatException)
                {
                    // A malformed format keeps the raw message and drops the arguments, so the
                    // line is not lost.
                    text = message;
                }

                if (exception != null)
                {
                    // The exception's ToString, with its type, message and stack trace, follows on
                    // a new line.
                    text += Environment.NewLine + exception;
                }

                // The category reads like "Warn Replay.Foo": the level's enum name, a space, then
                // the logger name.
                System.Diagnostics.Trace.WriteLine(text, level + " " + _name);
            }
        }
    }
}
