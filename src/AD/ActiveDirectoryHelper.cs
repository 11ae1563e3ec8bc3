/*
 * Gathers domain facts for callers through static helpers built on ActiveDirectory and Win32
 * lookups. GetMachines lists computer objects using the supplied credentials, then resolves each
 * host's address in parallel. GetDomainInfo reads the DNS domain name the same way.
 * ValidateDomainCredentials turns the domain address into an IPv4 string through
 * ResolveDomainName, checks the user against it, and reports every failure as a
 * DomainValidationException.
 */
namespace Replay.Common.Implementation.AD
{
    using System;
    using System.Collections.Concurrent.Partitioners;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.AD;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.Win32Api;

    public static class ActiveDirectoryHelper
    {
        #region Constants

        /// <summary>
        /// Matches four dot-separated groups of one to three digits, so 999 is accepted; the \b
        /// anchors let it match inside a longer string.
        /// </summary>
        private const string IpRegexTemplate = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";

        #endregion

        #region Static Fields

        /// <summary>
        /// Shared by all callers; ResolveDomainName is its only user here.
        /// </summary>
        private static IWin32 _win32 = new Win32();

        #endregion

        #region Public Methods and Operators

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        public static MachineInfosCollection GetMachines(string domainName, string userName, string password)
        {
            // Credentials must be set before FindObjects, because every DirectoryEntry inside
            // reads them; a user name without a backslash gets domainName prefixed.
            var activeDirectory = new ActiveDirectory(domainName, NamingContext.Default);
            activeDirectory.SetCredentials(userName, password);

            var machineNameList = new List<MachineInfo>();

            activeDirectory.FindObjects(
                    "(objectClass=computer)",
                    result =>
                    {
                        string name = result.GetString("name");
                        // True when any service principal name starts with MSClusterVirtualServer,
                        // ignoring case; no names yields false.
                        bool isClusterVirtualServer =
                            result.GetStringCollection("serviceprincipalname")
                                .Any(x => x.StartsWith("MSClusterVirtualServer", StringComparison.OrdinalIgnoreCase));

                        var node = new MachineInfo {HostName = name, IsClusterVirtualServer = isClusterVirtualServer};

                        machineNameList.Add(node);
                    });

            // Look for address in the network in parallel
            const int MaxDegreeOfParallelism = 20;

            var paralleloptions = new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism };
            // Hands out one MachineInfo per request rather than chunks; each task writes only its
            // own item's Address, and the list is not modified during the loop.
            var partitioner = SingleItemPartitioner.Create(machineNameList);
            Parallel.ForEach(partitioner, paralleloptions, machine =>
            {
                machine.Address = NetworkHelper.GetIPAddress(machine.HostName);
            });
            return new MachineInfosCollection(machineNameList);
        }

        public static DomainInfo GetDomainInfo(GetDomainInfoRequest request)
        {
            var result = new DomainInfo();
            var activeDirectory = new ActiveDirectory(request.DomainAddress, NamingContext.Default);
            activeDirectory.SetCredentials(request.UserName, request.PasswordDecrypted);
            // GetDomainName reads defaultNamingContext from rootDSE, turning DC=corp,DC=local into
            // corp.local.
            result.DomainName = activeDirectory.GetDomainName();
            return result;
        }

        public static void ValidateDomainCredentials(GetDomainInfoRequest request)
        {
            string domainName = string.Empty;
            try
            {
                domainName = ResolveDomainName(request.DomainAddress);
                using (var principalContext = new PrincipalContext(ContextType.Domain, domainName))
                {
                    if (!principalContext.ValidateCredentials(request.UserName, request.PasswordDecrypted))
                    {
                        throw new DomainValidationException(
                            string.Format(
                                ActiveDirectoryLocalization.Culture,
                                ActiveDirectoryLocalization.InvalidActiveDirectoryCredentilas));
                    }
                }
            }
            catch (DomainValidationException)
            {
                // Passed through unchanged so the general handler below does not replace its
                // message.
                throw;
            }
            catch
            {
                // Other failures become NotDomainAddress when the host answers, else
                // DomainIsUnreachable; domainName is still empty if ResolveDomainName itself
                // threw.
                string result = NetworkHelper.CheckIfHostIsAccessible(domainName)
                    ? ActiveDirectoryLocalization.NotDomainAddress
                    : ActiveDirectoryLocalization.DomainIsUnreachable;

                throw new DomainValidationException(result);
            }
        }

        /// <summary>
        /// Resolves the domain name to its IP address.
        /// </summary>
        /// <param name="domainName">The domain name.
        /// 
        /// This parameter can be in one of the formats illustrated in the following table.
        ///Format	                Example
        ///Domain Name System (DNS)	companyname.com
        ///NetBIOS	                companyname
        ///Fully qualified DN	        DC=companyname,DC=com
        ///</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
        public static string ResolveDomainName(string domainName)
        {
            var regex = new Regex(IpRegexTemplate);

            // Input already containing an IPv4-shaped value is returned whole, surrounding text
            // included.
            if (regex.IsMatch(domainName))
            {
                return domainName;
            }
            return regex.Match(_win32.DsGetDcName(domainName).DomainControllerAddress).Value;
        }

        #endregion
    }
}
