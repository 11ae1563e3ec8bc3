namespace Replay.Common.Contracts.NetVaultClient
{
    public interface INetVaultServiceFactory
    {
        /// <summary>
        /// A service over a new client session; the service must be disposed.
        /// </summary>
        INetVaultService Create(NetVaultCredentials credentials);

        /// <summary>
        /// False when the server rejects the logon; other failures throw.
        /// </summary>
        bool ValidateCredentials(NetVaultCredentials credentials);
    }
}
