/*
 * Answers questions about domains, user accounts and groups on the connected machine through WMI
 * queries. DomainNames and GetDomainInfo read Win32_ComputerSystem to tell a workgroup machine
 * from a domain member, and consult Win32_NTDomain only for members. The admin checks list a
 * user's groups through Win32_GroupUser associators and test their SIDs; on a localhost connection
 * they also require a trial logon with the given password. User and domain names are escaped
 * before being embedded in WQL.
 */
using Replay.Common.Contracts.AD;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.UserAccounts;
using Replay.Common.Implementation.Utilities.Impersonation;
using Replay.Logging;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.Utilities.Impersonation;

namespace Replay.Common.Implementation.WmiApi.UserAccounts
{
    public class WmiUserAccounts : IWmiUserAccounts
    {
        private readonly IWmi _wmi;
        /// <summary>
        /// Instance logger, used only for the domain list and the swallowed exceptions in
        /// IsUserAdmin.
        /// </summary>
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public WmiUserAccounts(IWmi wmi)
        {
            _wmi = wmi;
        }

        /// <summary>
        /// Each read reruns the queries. No computer-system row yields an empty list; a workgroup
        /// machine yields its Caption alone; a domain member yields DomainName, then DnsForestName,
        /// of the first Win32_NTDomain row.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> DomainNames
        {
            get {
                var domains = new List<string>();
                var queryDomainNames = string.Format(CultureInfo.InvariantCulture, "SELECT {1}, {2}, {3} FROM {0}",
                    "Win32_ComputerSystem", "Caption", "Domain", "PartOfDomain");
                var computerSystem = _wmi.ExecuteQuery(queryDomainNames).FirstOrDefault();
                
		if (computerSystem != null)
                {
                    //to support non-domain server
                    domains.Add( computerSystem.GetSafeValueOrDefault<string>("Caption"));

                    if (computerSystem.GetSafeValueOrDefault<bool>("PartOfDomain"))
                    {
                        // Replacing the list drops the Caption, so a domain member never reports
                        // its machine name.
                        domains = new List<string>();
                        queryDomainNames = string.Format(CultureInfo.InvariantCulture, "SELECT {1}, {2} FROM {0}",
                            "Win32_NTDomain", "DomainName", "DnsForestName");
                        var ntDomain = _wmi.ExecuteQuery(queryDomainNames).FirstOrDefault();
                        
			domains.Add(ntDomain.GetSafeValueOrDefault<string>("DomainName"));
                        domains.Add(ntDomain.GetSafeValueOrDefault<string>("DnsForestName"));
                    }
                }

                return domains;
            }
        }

        /// <summary>
        /// Empty rather than null when no name is found, which GetUserGroups then uses as the
        /// domain.
        /// </summary>
        public string DomainName
        {
            get { return DomainNames.FirstOrDefault() ?? string.Empty; }
        }

        /// <summary>
        /// Queries afresh on every read and can return null, as GetDomainInfo describes.
        /// </summary>
        public DomainInfo DomainInfo
        {
            get
            {
                var domaininfo = GetDomainInfo();

                return domaininfo;
            }
        }

        public bool IsUserAdmin(string userName, string domain)
        {
            var userGroups = GetUserGroups(userName, domain);
            // A user is admin when any group SID is exactly the built-in Administrators SID
            // S-1-5-32-544, or a domain SID ending in RID 512 (Domain Admins). The ..+ needs at
            // least two characters in between, so S-1-5-21-1-2-3-512 matches.
            var result = userGroups.Any(group =>
                Regex.IsMatch(group.Sid, @"^S-1-5-32-544$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                Regex.IsMatch(group.Sid, @"^S-1-5-21-..+-512$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

            return result;
        }

        /// <summary>
        /// An empty domain tries every name from DomainNames in order, and the first candidate that
        /// passes ends the loop. An empty candidate list returns false.
        /// </summary>
        public bool IsUserAdmin(string userName, string userPassword, string domain)
        {
            var domains = new List<string>();
            if (string.IsNullOrEmpty(domain))
            {
                domains.AddRange(DomainNames);
                _logger.Debug("Domain(s) assigned {0}", string.Join(", ", domains));
            }
            else
            {
                domains.Add(domain);
            }

            var result = false;
            for (int i = 0; i < domains.Count; i++)
            {
                try
                {
                    var value = domains[i];
                    // The && short-circuits, so the trial logon runs only for a group member, and
                    // only when the connection is to localhost.
                    result = IsUserAdmin(userName, value) && (!_wmi.IsLocalhost || CheckLocalAdminCredentials(userName, userPassword, value));
                    if (result) break;
                }
                catch (Exception e)
                {
                    _logger.TraceException(e, "Checking used access");
                    // Failures are logged and skipped until the last candidate, whose exception is
                    // rethrown; a failure on an earlier candidate followed by a plain false on the
                    // last still returns false.
                    if (i == domains.Count - 1)
                        throw;
                }
            }

            return result;
        }

        public IEnumerable<UserAccount> EnumUserAccounts()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_UserAccount");
            return _wmi.ExecuteQuery(query, account => CreateUserAccount(account));
        }

        public IEnumerable<UserAccountGroup> EnumUserAccountGroups()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_Group");
            return _wmi.ExecuteQuery(query, group => CreateUserAccountGroup(group));
        }

        /// <summary>
        /// Falls back to DomainName when no domain is given, which on a workgroup machine is the
        /// computer's Caption.
        /// </summary>
        public IEnumerable<UserAccountGroup> GetUserGroups(string userName, string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                domain = DomainName;
            }

            // Doubled braces print literal braces, giving e.g. Associators Of
            // {Win32_UserAccount.Name='user1',Domain='HOST1'} Where AssocClass = Win32_GroupUser.
            var query = string.Format(CultureInfo.InvariantCulture,
                "Associators Of {{Win32_UserAccount.Name='{0}',Domain='{1}'}} Where AssocClass = Win32_GroupUser",
                EscapeWqlString(userName), EscapeWqlString(domain));

            return _wmi.ExecuteQuery(query, group => CreateUserAccountGroup(group));
        }

        /// <summary>
        /// Returns null for a workgroup machine, when either query yields no result set, or when
        /// no Win32_NTDomain row matches the computer's Domain.
        /// </summary>
        private DomainInfo GetDomainInfo()
        {
            string domainName;
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT {1}, {2} FROM {0}",
                "Win32_ComputerSystem", "Domain", "PartOfDomain");
            var resultComputerSystem = _wmi.ExecuteQuery(query);
            if (resultComputerSystem == null)
                return null;

            var computerSystem = resultComputerSystem.FirstOrDefault();
            if (computerSystem == null || !computerSystem.GetSafeValueOrDefault<bool>("PartOfDomain"))
            {
                //to support non-domain server
                return null;
            }

            query = string.Format(CultureInfo.InvariantCulture, "SELECT {1}, {2}, {3}, {4}, {5} FROM {0}",
                "Win32_NTDomain", "DomainControllerAddress", "DomainControllerName", "DnsForestName", "DomainGuid", "DomainName");
            var resultNtDomain = _wmi.ExecuteQuery(query);
            if (resultNtDomain == null)
                return null;

            domainName = computerSystem.GetSafeValueOrDefault<string>("Domain");
            // Picks the first domain row whose DnsForestName or DomainName equals the computer's
            // Domain, ignoring case.
            var ntDomain = resultNtDomain.FirstOrDefault(x =>
                        string.Equals(x.GetSafeValueOrDefault<string>("DnsForestName"),
                            domainName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.GetSafeValueOrDefault<string>("DomainName"),
                            domainName, StringComparison.OrdinalIgnoreCase))
                    ;
            if (ntDomain == null)
                return null;

            // Backslashes are stripped from the controller address and name, so \\DC1 becomes DC1;
            // new Guid throws if DomainGuid is not a parsable Guid string.
            var domainInfo =
                new DomainInfo
                {
                    DomainControllerAddress =
                        ntDomain.GetSafeValueOrDefault<string>("DomainControllerAddress").Replace("\\", string.Empty)
                    ,
                    DomainControllerName =
                        ntDomain.GetSafeValueOrDefault<string>("DomainControllerName").Replace("\\", string.Empty)
                    ,
                    DomainName = ntDomain.GetSafeValueOrDefault<string>("DomainName")
                    ,
                    DomainGuid = new Guid(ntDomain.GetSafeValueOrDefault<string>("DomainGuid"))
                };

            return domainInfo;
        }

        /// <summary>
        /// The boolean LocalAccount becomes IsLocalAccount; the other fields copy by name.
        /// </summary>
        private static UserAccount CreateUserAccount(ManagementBaseObject account)
        {
            return new UserAccount
            {
                Name = account.GetSafeValueOrDefault<string>("Name"),
                Description = account.GetSafeValueOrDefault<string>("Description"),
                Domain = account.GetSafeValueOrDefault<string>("Domain"),
                IsLocalAccount = account.GetSafeValueOrDefault<bool>("LocalAccount"),
                Status = account.GetSafeValueOrDefault<string>("Status")
            };
        }

        /// <summary>
        /// Sid carries the SID string that IsUserAdmin matches.
        /// </summary>
        private static UserAccountGroup CreateUserAccountGroup(ManagementBaseObject group)
        {
            return new UserAccountGroup
            {
                Name = group.GetSafeValueOrDefault<string>("Name"),
                Description = group.GetSafeValueOrDefault<string>("Description"),
                Status = group.GetSafeValueOrDefault<string>("Status"),
                Sid = group.GetSafeValueOrDefault<string>("SID")
            };
        }

        /// <summary>
        /// The credentials count as valid when an Impersonator with batch logon can be created and
        /// disposed. A Win32Exception means false, and any other exception reaches the catch in
        /// IsUserAdmin.
        /// </summary>
        private static bool CheckLocalAdminCredentials(string userName, string password, string domainName)
        {
            try
            {
                using (new Impersonator(userName, domainName, password, LogonType.Batch))
                { }
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same escaping as in WmiShare: backslashes are doubled first, then quotes are escaped,
        /// and null is kept.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
