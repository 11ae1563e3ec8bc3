using System.Collections.Generic;
using Replay.Common.Contracts.AD;

namespace Replay.Common.Contracts.WmiApi.UserAccounts
{
    /// <summary>
    /// Domain, users and groups of a host, read over WMI.
    /// </summary>
    public interface IWmiUserAccounts
    {
        IEnumerable<string> DomainNames { get; }

        string DomainName { get; }

        DomainInfo DomainInfo { get; }

        bool IsUserAdmin(string userName, string domain);

        bool IsUserAdmin(string userName, string userPassword, string domain);

        IEnumerable<UserAccount> EnumUserAccounts();

        IEnumerable<UserAccountGroup> EnumUserAccountGroups();

        IEnumerable<UserAccountGroup> GetUserGroups(string userName, string domain);
    }
}
