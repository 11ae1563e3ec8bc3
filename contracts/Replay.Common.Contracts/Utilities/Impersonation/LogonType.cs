namespace Replay.Common.Contracts.Utilities.Impersonation
{
    /// <summary>
    /// LogonUser logon types.
    /// </summary>
    public enum LogonType
    {
        /// <summary>
        /// LOGON32_LOGON_BATCH.
        /// </summary>
        Batch = 4
    }
}
