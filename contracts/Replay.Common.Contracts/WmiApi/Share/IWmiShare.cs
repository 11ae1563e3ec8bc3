using System.Collections.Generic;

namespace Replay.Common.Contracts.WmiApi.Share
{
    /// <summary>
    /// Network shares of a host, managed over WMI.
    /// </summary>
    public interface IWmiShare
    {
        string HostName { get; }

        string UserName { get; }

        string Password { get; }

        void CreateShare(string localPath, string shareName, string shareDescription, string shareAllowedGroup = null);

        IEnumerable<ShareFolder> EnumShares();

        void DeleteShare(string shareName);

        IEnumerable<ShareConnection> EnumSharesConnections();

        void TerminateSessions(string shareName);
    }
}
