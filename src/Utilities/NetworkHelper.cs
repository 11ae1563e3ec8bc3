/*
 * Resolves and compares host names, IP addresses and logins: it splits logins, decides whether a
 * name means the local machine, pings hosts, picks a free TCP port and merges addresses that point
 * to the same host. Most instance members delegate to static counterparts, so callers through
 * INetworkHelper and direct static callers share one code path. Name resolution goes through
 * System.Net.Dns, often after IdnMapping converts names to ASCII. The private ParseAddress pair
 * turns an address into a host name plus IPv4 list, and AreSameAddresses, UnifyAddresses,
 * GetNetworkInfo and GetMachineAddresses build on it. Many lookups catch their failures, log them
 * through the shared static logger and return empty, false or a fallback value instead of
 * throwing.
 */
namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.AD;
    using Replay.Logging;

    public class NetworkHelper : INetworkHelper
    {
        /// <summary>
        /// Shared by every member and the only state the class keeps; failures that are swallowed
        /// below are recorded here with TraceException before a fallback value is returned.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Implements the INetworkHelper login parser by delegating to ParseLoginStatic, so both
        /// routes split logins the same way.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#", Justification = "It's ok")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#", Justification = "It's ok")]
        public void ParseLogin(string login, out string domain, out string userName)
        {
            ParseLoginStatic(login, out domain, out userName);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#", Justification = "It's ok")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#", Justification = "It's ok")]
        public static void ParseLoginStatic(string login, out string domain, out string userName)
        {
            // Null, empty and whitespace-only logins set both outputs to empty strings rather than
            // throwing.
            if (string.IsNullOrWhiteSpace(login))
            {
                domain = string.Empty;
                userName = string.Empty;
            }
            else
            {
                // The backslash form is tested first, so a login holding both separators, such as
                // a\b@c, gives domain a and user b@c.
                if (login.Contains(@"\"))
                {
                    // Only the first backslash splits; any later ones stay in the user name, and a
                    // leading backslash gives an empty domain.
                    var slashIndex = login.IndexOf(@"\", StringComparison.OrdinalIgnoreCase);

                    domain = login.Substring(0, slashIndex);
                    userName = login.Substring(slashIndex + 1);
                }
                else if (login.Contains("@"))
                {
                    // Here the order flips: text before the first @ is the user, and everything
                    // after it, including any further @, is the domain.
                    var atIndex = login.IndexOf("@", StringComparison.OrdinalIgnoreCase);
                    domain = login.Substring(atIndex + 1);
                    userName = login.Substring(0, atIndex);
                }
                else
                {
                    userName = login;
                    domain = string.Empty;
                }
            }
        }

        /// <summary>
        /// Instance entry for INetworkHelper, with the same result as IsLocalHostStatic, including
        /// true for a null or empty name.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "LocalHost", Justification = "I like it")]
        public bool IsLocalHost(string machineName)
        {
            return IsLocalHostStatic(machineName);
        }

        /// <summary>
        /// Checks if machine is loopback or relates to same machine as current machine.
        /// </summary>
        /// <param name="host">Machine to check.</param>
        /// <returns>True if machine should be resolved as local host and is same machine as the process machine, otherwise false.
        /// If the machine parameter is "localhost", operation completes successfully and returns true. If the host parameter is null, false is returns.</returns>
        public static bool IsLoopbackOrMachineName(string host)
        {
            // This check does no DNS lookup, unlike IsLocalHostStatic: only the literal localhost,
            // the exact machine name or a loopback IP literal counts.
            var isMachine = false;

            if (host == null)
            {
                return isMachine;
            }

            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                isMachine = true;
            }
            else
            {
                try
                {
                    isMachine = IPAddress.IsLoopback(IPAddress.Parse(host));
                }
                catch (System.FormatException ex)
                {
                    _logger.TraceException(ex, "Failed to check if '{0}' is loopback IP address", host);
                }
            }

            return isMachine;
        }

        /// <summary>
        /// In AKA GUI, when we deleting a node from virtualized machines where machine name = E61C92DC-683D-48DE-989E-EC6E3D020445,
        /// which is used for COM, virtualization and for AKA there was problem in NetworkHelper "IsLocalHost" method.
        /// This method does some try actions, which generates exception "No such host is known" when
        /// tried to find incorrect host.
        /// As a result - EVT provider couldn't be removed.
        /// Solution: before try actions method just returns "true", what was moved to separated method and as a result, EVT provider is removed successfully. 
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "LocalHost", Justification = "I like it")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        public static bool IsLocalHostStatic(string machineName)
        {
            // A null or empty name is taken to mean the local machine, so it returns true without
            // any lookup.
            if (string.IsNullOrEmpty(machineName))
            {
                return true;
            }

            var computerName = Environment.MachineName;

            // Check if machineName equals to local machine name. (There may be Replay machineName == EC0BB1C9-99BB-4A4D-8A71-ED7C695A4027, - which is used by Cloud tests) 
            if (machineName.Equals(computerName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Resolution failures, such as an unknown host or a name IdnMapping rejects, land in
            // the general catch below and yield false.
            try
            {
                // GetAscii turns internationalized names into their ASCII (Punycode) form before
                // they are passed to Dns.
                var mapping = new IdnMapping();

                // Get the array of IP addresses on the machine. 
                var addresses = Dns.GetHostAddresses(mapping.GetAscii(machineName));

                // Get the array of IP addresses on the local machine. 
                var localAddresses = Dns.GetHostAddresses(mapping.GetAscii(Dns.GetHostName()));

                // If any loopback or local machine IP address is found,
                // return true.
                foreach (var address in addresses)
                {
                    // A name counts as local when any of its addresses is loopback or is one of
                    // this machine's own addresses; the first match returns at once.
                    if (IPAddress.IsLoopback(address) || localAddresses.Contains(address))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.TraceException(e, e.Message);
            }

            return false;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is not a fast execute operation")]
        public static IList<IPAddress> GetLocalIPsStatic()
        {
            var mapping = new IdnMapping();
            var hostIPs = Dns.GetHostAddresses(mapping.GetAscii(Dns.GetHostName())).ToList();
            hostIPs.Add(IPAddress.Loopback);
            hostIPs.Add(IPAddress.IPv6Loopback);
            return hostIPs;
        }

        /// <summary>
        /// Instance route to GetLocalIpAddress through GetLocalIPStatic; the result is an IPv4
        /// string or empty.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "I think - no.")]
        public string GetLocalIP()
        {
            return GetLocalIPStatic();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "I think - no.")]
        public static string GetLocalIPStatic()
        {
            return GetLocalIpAddress();
        }

        /// <summary>
        /// Delegates to GetOnlineMachinesStatic; the MachineInfo objects passed in are updated in
        /// place.
        /// </summary>
        public MachineInfosCollection GetOnlineMachines(IEnumerable<MachineInfo> machines)
        {
            return GetOnlineMachinesStatic(machines);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        public static MachineInfosCollection GetOnlineMachinesStatic(IEnumerable<MachineInfo> machines)
        {
            // Up to 20 pings run at once; each Ping.Send blocks its worker until a reply arrives
            // or the call times out.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = 20
            };
            // ConcurrentBag accepts adds from the parallel workers; the order of online machines
            // in the result does not follow the input order.
            var onlineMachines = new ConcurrentBag<MachineInfo>();

            Parallel.ForEach(
                machines,
                parallelOptions,
                machine =>
                    {
                        try
                        {
                            using (var p = new Ping())
                            {
                                // A ping that throws is caught below, and a reply other than
                                // Success is skipped, so in both cases that machine is left out of
                                // the result.
                                var reply = p.Send(machine.HostName);
                                if (reply != null && reply.Status == IPStatus.Success)
                                {
                                    // The reply address overwrites machine.Address on the caller's
                                    // object, so input items are changed as a side effect.
                                    machine.Address = reply.Address.ToString();
                                    onlineMachines.Add(machine);
                                }
                            }
                        }
                        // I need all :)
                        catch (Exception exc)
                        {
                            _logger.TraceException(exc, "Unable ping remote host {0}", machine.HostName);
                        }
                    });

            return new MachineInfosCollection(onlineMachines);
        }

        public uint GetNextAvailablePort(uint currentPort)
        {
            return GetNextAvailablePortStatic(currentPort);
        }

        /// <summary>
        /// Returns the first port at or above currentPort that no active TCP listener or connection
        /// is using. The port is only checked, not bound, and UDP ports are not examined.
        /// </summary>
        public static uint GetNextAvailablePortStatic(uint currentPort)
        {
            var portToCheck = currentPort;
            var portIsNotFound = true;

            // Evaluate current system tcp connections. This is done as the port returned by this function will
            // be used either by proxy or by some app what needs to use some port.
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // Listening ports are read once; the connection list below may need retries.
            var usedPorts = properties.GetActiveTcpListeners().Select(x => x.Port).ToList();

            // GetActiveTcpConnections can throw NetworkInformationException. Starting from 5, the
            // call is tried up to six times, sleeping one second after each of the first five
            // failures; the sixth failure is rethrown.
            var exceptionCounter = 5;
            while (true)
            {
                try
                {
                    // ToList runs inside the try before AddRange, so a failing call adds no
                    // partial port list and a retry starts clean.
                    usedPorts.AddRange(
                        properties
                            .GetActiveTcpConnections()
                            .Select(x => x.LocalEndPoint.Port)
                            .ToList());

                    break;
                }
                catch (NetworkInformationException)
                {
                    if (exceptionCounter <= 0)
                    {
                        throw;
                    }
                    else
                    {
                        exceptionCounter--;
                        Thread.Sleep(1000);
                    }
                }
            }

            // The flag turns false when portToCheck is in usedPorts, and the next pass bumps the
            // port and resets the flag. Example: currentPort 8080 with 8080 and 8081 in use
            // returns 8082. The scan stops once it reaches 65535, which is then returned.
            do
            {
                if (portIsNotFound == false)
                {
                    portToCheck++;
                    portIsNotFound = true;
                }

                // usedPorts holds int values while the port is uint, hence the cast; duplicates in
                // the list do no harm because only membership is tested.
                if (usedPorts.Any(x => x == (int)portToCheck))
                {
                    portIsNotFound = false;
                }
            }
            while (!portIsNotFound && portToCheck < 65535);

            return portToCheck;
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS gives for hostName, in DNS order, or an empty
        /// string when there is none or the lookup throws; IPv6 results are ignored.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        public static string GetIPAddress(string hostName)
        {
            var iP4Address = String.Empty;

            try
            {
                var mapping = new IdnMapping();

                var ipHostEntry = Dns.GetHostAddresses(mapping.GetAscii(hostName));

                foreach (var ipAddress in ipHostEntry)
                {
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        iP4Address = ipAddress.ToString();
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.TraceException(exc, "Unable get IP address for host '{0}'", hostName);
            }

            return iP4Address;
        }

        /// <summary>
        /// Reverse lookup: given an IP string, Dns.GetHostEntry returns an entry whose HostName is
        /// used. A SocketException gives an empty string, while other exceptions reach the caller;
        /// NormalizeFullyQualifiedDomainName, GetPossibleOwnersFor and ParseAddress fall back when
        /// the result is empty.
        /// </summary>
        public static string GetHostName(string hostIpAddress)
        {
            var hostName = string.Empty;

            try
            {
                var ipHostEntry = Dns.GetHostEntry(hostIpAddress);
                if (ipHostEntry != null)
                {
                    hostName = ipHostEntry.HostName;
                }
            }
            catch (SocketException ex)
            {
                _logger.TraceException(ex, "Unable get host name for ip '{0}'", hostIpAddress);
            }

            return hostName;
        }

        public static IList<string> GetPossibleOwnersFor(string path)
        {
            // The Uri is built outside the try, so a path that is not a valid URI throws
            // UriFormatException to the caller.
            var location = new Uri(path);

            try
            {
                // Each address of the path's host is reverse-resolved, and an address with no name
                // is listed as its IP text, so one entry is produced per address.
                var addresses = Dns.GetHostEntry(location.Host).AddressList;

                var possibleOwners = new List<string>();
                foreach (var address in addresses)
                {
                    var host = GetHostName(address.ToString());
                    possibleOwners.Add(string.IsNullOrWhiteSpace(host) ? address.ToString() : host);
                }

                return possibleOwners;
            }
            catch (SocketException ex)
            {
                _logger.TraceException(ex, "Unable get owner nodes for '{0}'", path);
            }

            // Reached only after a SocketException: the path's own host text becomes the single
            // owner.
            return new List<string> { location.Host };
        }

        /// <summary>
        /// Throws ArgumentNullException for null or empty arguments; DNS and URI failures propagate
        /// because nothing here is caught.
        /// </summary>
        public static bool IsPathLocatedOnHostMachine(string path, string hostName)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            if (string.IsNullOrEmpty(hostName))
            {
                throw new ArgumentNullException("hostName");
            }

            // Adds a trailing separator, so \\server\share becomes \\server\share\ before it is
            // parsed as a Uri; the emptiness check above keeps Last from throwing.
            if (!path.Last().Equals(Path.DirectorySeparatorChar))
            {
                path += Path.DirectorySeparatorChar;
            }

            var location = new Uri(path);

            var mapping = new IdnMapping();

            var hostIPs = Dns.GetHostAddresses(mapping.GetAscii(hostName));

            // Store the IP addresses in check path, if location is UNC consider it located at remoteHost 
            // for localPath and shared path treat it locally
            var checkedPathIPs =
                Dns.GetHostAddresses(mapping.GetAscii(location.IsUnc ? location.DnsSafeHost : "localhost"));

            // If any of the IP addresses in argument hostName is a subset of the checkpath ip's return true 
            return hostIPs.Any(x => checkedPathIPs.Any(y => y.Equals(x)));
        }

        /// <summary>
        /// Reads the DNS domain from IPGlobalProperties; this is the only instance member here with
        /// no static counterpart.
        /// </summary>
        public string GetDomain()
        {
            var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            return ipProperties.DomainName;
        }

        /// <summary>
        /// Returns true only for a Success reply. Blank names and PingException give false, while
        /// other exceptions from Ping.Send are not caught.
        /// </summary>
        public static bool CheckIfHostIsAccessible(string hostName)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return false;
            }

            using (var ping = new Ping())
            {
                try
                {
                    var reply = ping.Send(hostName);
                    return reply != null && reply.Status == IPStatus.Success;
                }
                catch (PingException)
                {
                    return false;
                }
            }
        }

        private static IEnumerable<string> GetInvalidLocalIpAddresses()
        {
            // Get all network interface
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            var invalidAddresses = new List<string>();

            foreach (var n in networkInterfaces)
            {
                // Find if network interface has Gateway settings. Network interface without gateway may be an invalid.
                var gatewayAddress = n.GetIPProperties().GatewayAddresses.FirstOrDefault();
                if (gatewayAddress == null || gatewayAddress.Address.ToString().Equals("0.0.0.0"))
                {
                    // process all IPAddress that are "InterNetwork".
                    if (n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        foreach (var uipi in
                            n.GetIPProperties().UnicastAddresses.Where(
                                uipi => uipi.Address.AddressFamily == AddressFamily.InterNetwork))
                        {
                            invalidAddresses.Add(uipi.Address.ToString());
                        }
                    }
                }
            }

            return invalidAddresses;
        }

        /// <summary>
        /// Local network interfaces may include invalid interfaces like VMWare, VBox guests, etc. 
        /// Those adapters may have "InterNetwork" address, but be unpingable from other machines
        /// It happens as this machine's nic is either not physically connected or is down.
        /// This method returns a valid IP4 local host IP4 address.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        private static string GetLocalIpAddress()
        {
            // Starts empty, so any failure below falls through to an empty result.
            var returnAddress = string.Empty;

            // Get current machine name
            var currentMachineName = Dns.GetHostName();

            // Dns.GetHostName above runs outside the try, so its failure reaches the caller;
            // everything from here on is caught and logged.
            try
            {
                // Get list of invalid host IPs.
                var invalidIpAddresses = GetInvalidLocalIpAddresses().ToArray();

                var mapping = new IdnMapping();
                var ipHostEntry = Dns.GetHostAddresses(mapping.GetAscii(currentMachineName));

                // Keeps DNS order: the first IPv4 address of this host that does not belong to a
                // gatewayless interface wins. Example: if DNS returns A then B and only A sits on
                // an interface without a gateway, B is returned.
                returnAddress =
                    ipHostEntry.Where(hostIp => hostIp.AddressFamily == AddressFamily.InterNetwork)
                        .Select(hostIp => hostIp.ToString())
                        .Where(
                            hostIp => !invalidIpAddresses.Any(invalidHost => string.Equals(invalidHost, hostIp, StringComparison.OrdinalIgnoreCase)))
                        .FirstOrDefault();
            }
            catch (Exception exc)
            {
                _logger.TraceException(exc, "Unable get local IP address for host '{0}'", currentMachineName);
            }

            // FirstOrDefault yields null when every candidate is filtered out, and ?? turns that
            // into an empty string.
            return returnAddress ?? string.Empty;
        }

        /// <summary>
        /// Opens and at once closes a TCP connection. Success is signalled only by not throwing,
        /// and a refused or unresolved connection surfaces as the exception from Connect.
        /// </summary>
        public static void CheckHostAddress(string hostName, int port)
        {
            using (var client = new TcpClient())
            {
                client.Connect(hostName, port);
            }
        }

        /// <summary>
        /// Blank input on either side gives false. Otherwise names match ignoring case, after any
        /// side that is an IP literal is swapped for its reverse-looked-up name. Names are not
        /// forward-resolved, so host1 and host1.example.local stay different.
        /// </summary>
        public static bool AreSameHost(string fullyQualifiedDomainName1, string fullyQualifiedDomainName2)
        {
            if (string.IsNullOrEmpty(fullyQualifiedDomainName1) ||
                string.IsNullOrEmpty(fullyQualifiedDomainName2))
            {
                return false;
            }

            // Identical text skips DNS entirely.
            if (string.Equals(fullyQualifiedDomainName1, fullyQualifiedDomainName2, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            fullyQualifiedDomainName1 = NormalizeFullyQualifiedDomainName(fullyQualifiedDomainName1);

            fullyQualifiedDomainName2 = NormalizeFullyQualifiedDomainName(fullyQualifiedDomainName2);

            return string.Equals(fullyQualifiedDomainName1, fullyQualifiedDomainName2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides sameness in three steps: trimmed text, then any shared IPv4 address after
        /// ParseAddress, then equal resolved host names ignoring case.
        /// </summary>
        public static bool AreSameAddresses(string address1, string address2)
        {
            if (string.IsNullOrEmpty(address1) ||
                string.IsNullOrEmpty(address2))
            {
                return false;
            }

            // Quick check.
            address1 = address1.Trim();
            address2 = address2.Trim();
            // Trimming comes after the empty check, so two whitespace-only inputs both become
            // empty and count as equal here.
            if (string.Equals(address1, address2, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // get information for 1st address
            IPAddress[] ips1;
            string hostName1;
            // ParseAddress does forward lookups and, for IP literals, reverse lookups, so this
            // step can be slow; the arrays it returns are never null.
            ParseAddress(address1, out ips1, out hostName1);

            // get information for 2nd address
            IPAddress[] ips2;
            string hostName2;
            ParseAddress(address2, out ips2, out hostName2);

            // IPAddress compares by value, so Intersect finds an address shared by both sides, for
            // example a name and the IP it resolves to.
            if (ips1 != null && ips2 != null && ips1.Intersect(ips2).Any())
            {
                return true;
            }

            // no overlapping address - check host names
            if (!string.IsNullOrEmpty(hostName1) && !string.IsNullOrEmpty(hostName2) &&
                string.Equals(hostName1, hostName2, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // hosts are different
            return false;
        }

        /// <summary>
        /// Reduces a list of names and IP strings to one entry per host, keeping the first spelling
        /// met in input order. Example: [hostA, X], where hostA resolves to IP X, gives [hostA]. X
        /// is skipped in the first pass because hostA's IPs already hold it, and in the second pass
        /// because hostA is already in the output.
        /// </summary>
        public static ICollection<string> UnifyAddresses(ICollection<string> addresses)
        {
            var unifiedAddresses = new List<string>();

            // Distinct uses the default case-sensitive string comparer, so HostA and hosta both
            // stay at this point. A single distinct entry returns without any DNS call, and an
            // empty input returns an empty list.
            addresses = addresses.Distinct().ToList();

            if (addresses.Count == 1)
            {
                return addresses;
            }

            // First pass: builds one HostIps per resolved host name, merging IP lists when two
            // inputs resolve to the same name.
            var hosts = new List<HostIps>();

            // parse addresses and fill hosts collection
            foreach (var address in addresses)
            {
                // check if current address is previously processed
                var isPrevoiuslyProcessed =
                    hosts.Any(host => string.Equals(host.HostName, address, StringComparison.OrdinalIgnoreCase)
                                      || host.IpsCollection.Contains(address));

                if (isPrevoiuslyProcessed)
                {
                    // the address was already processed, skip it
                    continue;
                }

                // parse address
                var parseResult = ParseAddress(address);

                // Host names match ignoring case, but lookups in IpsCollection are exact string
                // matches.
                var knownHost = hosts.FirstOrDefault(host => string.Equals(host.HostName, parseResult.HostName, StringComparison.OrdinalIgnoreCase));
                if (knownHost == null)
                {
                    // hosts collection do not contain such host, add it
                    hosts.Add(parseResult);
                }
                else
                {
                    // current host name already exists in hosts collection, merge
                    if (parseResult.IpsCollection.Any(newIp => !knownHost.IpsCollection.Contains(newIp)))
                    {
                        // Replaces the collection with a merged, de-duplicated list, so two IPs
                        // that reverse-resolve to one name end up under a single host.
                        knownHost.IpsCollection = knownHost.IpsCollection.Concat(parseResult.IpsCollection).Distinct().ToList();
                    }
                }
            }

            // get unified addresses collection
            foreach (var address in addresses)
            {
                // Second pass: walks the inputs in order and emits an address only if its host is
                // not yet represented in the output by its name or by any of its IPs.
                var host = hosts.FirstOrDefault(
                    h => string.Equals(h.HostName, address, StringComparison.OrdinalIgnoreCase)
                         || h.IpsCollection.Contains(address));
                if (host == null
                    || unifiedAddresses.Contains(host.HostName)
                    || !host.IpsCollection.All(ip => !unifiedAddresses.Contains(ip)))
                {
                    continue;
                }

                unifiedAddresses.Add(address);
            }

            return unifiedAddresses;
        }

        /// <summary>
        /// Resolves only the host part of the Uri; fullyQualifiedDomainName is handed to
        /// NetworkInfo unchanged, with no lookup.
        /// </summary>
        public static NetworkInfo GetNetworkInfo(Uri hostUri, string fullyQualifiedDomainName)
        {
            string hostName = hostUri == null ? null : hostUri.Host;
            IPAddress[] ips = new IPAddress[0];
            string dnsHostName = null;
            // A null Uri skips ParseAddress and leaves no host name and no IPs.
            if (hostName != null)
            {
                ParseAddress(hostName, out ips, out dnsHostName);
            }

            return new NetworkInfo(hostUri, fullyQualifiedDomainName, dnsHostName, ips);
        }

        /// <summary>
        /// Returns the host's IPv4 strings followed by its resolved host name as the last item. A
        /// blank address yields a single empty string, because no lookup runs and the empty host
        /// name is still appended.
        /// </summary>
        public static ICollection<string> GetMachineAddresses(string address)
        {
            // parse address
            var parseResult = ParseAddress(address);
            var addresses = parseResult.IpsCollection;
            addresses.Add(parseResult.HostName);

            return addresses;
        }

        /// <summary>
        /// Trims the name and replaces an IP literal with its reverse-looked-up name when that
        /// lookup returns one; names and unresolvable IPs come back trimmed but otherwise
        /// unchanged.
        /// </summary>
        private static string NormalizeFullyQualifiedDomainName(string fullyQualifiedDomainName)
        {
            if (string.IsNullOrEmpty(fullyQualifiedDomainName))
            {
                return fullyQualifiedDomainName;
            }

            fullyQualifiedDomainName = fullyQualifiedDomainName.Trim();

            IPAddress ipAddress;
            if (IPAddress.TryParse(fullyQualifiedDomainName, out ipAddress))
            {
                var hostName = GetHostName(fullyQualifiedDomainName);
                if (!string.IsNullOrEmpty(hostName))
                {
                    fullyQualifiedDomainName = hostName;
                }
            }

            return fullyQualifiedDomainName;
        }

        /// <summary>
        /// Pairs a resolved host name with its IP addresses as strings; UnifyAddresses and
        /// GetMachineAddresses work on these.
        /// </summary>
        private class HostIps
        {
            public string HostName { get; set; }

            public ICollection<string> IpsCollection { get; set; }
        }

        /// <summary>
        /// Blank input skips DNS and gives an empty host name with no IPs; otherwise the
        /// out-parameter overload does the work and its IPs are turned into strings.
        /// </summary>
        private static HostIps ParseAddress(string address)
        {
            IPAddress[] ips = new IPAddress[0];
            var hostName = string.Empty;

            if (!string.IsNullOrWhiteSpace(address))
            {
                ParseAddress(address, out ips, out hostName);
            }

            return new HostIps
                       {
                           HostName = hostName,
                           IpsCollection = new Collection<string>(ips.Select(ip => ip.ToString()).ToList())
                       };
        }

        /// <summary>
        /// Resolves an address to a host name and an IPv4 list. An IP literal is reverse-looked-up
        /// and falls back to itself, while a name is used as is; the name is then forward-resolved.
        /// Example: X, whose reverse name is hostA and which hostA resolves to, gives hostName
        /// hostA and ips [X].
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Net.IPAddress.TryParse(System.String,System.Net.IPAddress@)", Justification = "ok")]
        private static void ParseAddress(string address, out IPAddress[] ips, out string hostName)
        {
            hostName = string.Empty;

            List<IPAddress> ipsAll;

            // TryParse sets ip to null when the address is not an IP literal, and the null checks
            // below rely on that.
            IPAddress ip;

            // first try to parse address as IP
            if (IPAddress.TryParse(address, out ip))
            {
                hostName = GetHostName(address);
            }

            // if no host name was resolved, treat the address as host name
            hostName = !string.IsNullOrEmpty(hostName) ? hostName : address;

            // get ips
            try
            {
                // Only IPv4 results are kept; the literal IP is appended when missing, so an IPv6
                // literal input still appears in ips.
                ipsAll = Dns.GetHostAddresses(hostName).Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToList();
                if (ip != null && !ipsAll.Contains(ip))
                {
                    ipsAll.Add(ip);
                }
            }
            catch (SocketException)
            {
                // After a SocketException the result is just the literal IP, or nothing for a
                // name; other exceptions are not caught.
                ipsAll = ip == null ? new List<IPAddress>() : new List<IPAddress> { ip };
            }

            ips = ipsAll.ToArray();
        }
    }
}
