namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// Entry to the Windows imaging engine: its log file and opening .wim files.
    /// </summary>
    public interface IWimWrapper
    {
        void RegisterLogFile(string logFileName);

        void UnregisterLogFile(string logFileName);

        IWimFile OpenImage(string wimFileName);
    }
}
