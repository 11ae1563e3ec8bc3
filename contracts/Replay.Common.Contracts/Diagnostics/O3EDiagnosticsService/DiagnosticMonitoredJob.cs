namespace Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService
{
    /// <summary>
    /// The job a diagnostic event is monitored for; None for unobserved or internal jobs.
    /// </summary>
    public enum DiagnosticMonitoredJob
    {
        None = 0
    }
}
