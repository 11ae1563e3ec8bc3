namespace Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService
{
    /// <summary>
    /// Context of a monitored diagnostic event: the job it belongs to and where it was raised.
    /// </summary>
    public interface IDiagnosticContext
    {
        DiagnosticMonitoredJob Job { get; }

        string StackTrace { get; }
    }
}
