namespace Replay.Common.Contracts.Utilities.StatusWriter
{
    /// <summary>
    /// Receives progress lines and error lines, e.g. a process's output.
    /// </summary>
    public interface IStatusWriter
    {
        void WriteStatus(string status);

        void WriteErrorStatus(string status);
    }
}
