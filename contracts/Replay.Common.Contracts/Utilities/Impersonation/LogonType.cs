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
        Batch = 4,

        /// <summary>
        /// LOGON32_LOGON_NEW_CREDENTIALS: the given credentials are used for network access only.
        /// </summary>
        NewCredentials = 9
    }
}
