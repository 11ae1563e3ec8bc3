namespace Replay.Logging
{
    /// <summary>
    /// Severity of a log message, lowest first.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
