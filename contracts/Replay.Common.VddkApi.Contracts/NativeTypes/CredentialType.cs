namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixDiskLibCredType; Specific is a user name and password (VIXDISKLIB_CRED_UID).
    /// </summary>
    public enum CredentialType
    {
        Specific = 1
    }
}
