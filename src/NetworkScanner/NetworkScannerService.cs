/*
 * Finds computers on the local network and classifies them, turning on Windows network discovery
 * for the duration of a scan when it is off. ScanNetwork checks the firewall rule group and four
 * Windows services; if either is off, TurnOnNetworkDiscovery saves the current firewall state,
 * rule state and service settings into fields and then changes them, and RestorePreviousSettings
 * later writes those saved values back. Without a DNS domain, ScanLan merges the server
 * enumeration with pinged LAN devices; with one, ScanLanForComputerInAD uses pinged devices alone.
 * Both paths ping through PingAddresses, which collects PingCompleted callbacks in a shared
 * dictionary and waits on a CountdownEvent, and each candidate address is probed as a possible
 * VMware host.
 */
namespace Replay.Common.Implementation.NetworkScanner
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using NetFwTypeLib;

    using Replay.Common.Contracts.NetworkScanner;
    using Replay.Common.Contracts.Utilities.ProcessRunner;
    using Replay.Common.Contracts.Utilities.StatusWriter;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;
    using Replay.Common.Contracts.WindowsServices;
    using Replay.Common.Implementation.Virtualization.VSphereApi;
    using Replay.Common.Contracts.OperatingSystem;
    using Replay.Logging;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// Holds per-scan state in fields: the cached settings used by RestorePreviousSettings, and the
    /// ping dictionary and countdown used by PingAddresses. Because of that shared state, pinging
    /// is serialized on _locker.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok!")]
    public class NetworkScannerService : BaseService, INetworkScannerService
    {
        private const string DnsClientServiceName = "Dnscache";
        private const string SsdpDiscoveryServiceName = "SSDPSRV";
        private const string UpnpDeviceHostServiceName = "upnphost";
        private const string ComputerBrowserServiceName = "Browser";
        private const string NetshFileName = "netsh.exe";

        /// <summary>
        /// Timeout passed to Ping.SendAsync, which takes milliseconds. A host that answers more
        /// slowly is treated as not responding.
        /// </summary>
        private const int PingTimeout = 20;
        /// <summary>
        /// Number of times GetServerInfo is called before the enumeration result is given up as
        /// null.
        /// </summary>
        private const int GetServerInfoRetryCounter = 3;
        /// <summary>
        /// Used in seconds for each WaitForStatus call when services are started or stopped.
        /// </summary>
        private const int ServiceStartTimeoutInSeconds = 60;

        private readonly IEsxServerFactory _esxServerFactory;
        private readonly IServiceControlManager _serviceControlManager;
        private readonly IOperatingSystemService _operatingSystemService;
        private readonly IProcessRunnerFactory _processRunnerFactory;
        private readonly IStatusWriterFactory _statusWriterFactory;
        private readonly IWin32 _win32;

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Serializes PingAddresses, because _countdown and _pingingDevicesDictionary are fields
        /// that one scan resets and another would otherwise overwrite while it is still running.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// A single 32-byte payload that is shared by every ping sent.
        /// </summary>
        private readonly byte[] _pingBuffer = new byte[32];
        /// <summary>
        /// Filled by PingCompleted on callback threads, keyed by the replying address. The value is
        /// the reverse-DNS name, or an empty string when lookup fails.
        /// </summary>
        private readonly ConcurrentDictionary<IPAddress, string> _pingingDevicesDictionary = new ConcurrentDictionary<IPAddress, string>();

        /// <summary>
        /// Replaced at the start of each PingAddresses call. It stays null until the first ping
        /// round, which is why Dispose uses a null check.
        /// </summary>
        private CountdownEvent _countdown;

        /// <summary>
        /// Snapshot taken before discovery is switched on. Services whose start type could not be
        /// read are not in it, so they are never restored.
        /// </summary>
        private List<ServiceInfo> _cachedServicesSettings;
        private bool _cachedNetworkDiscoveryRule;
        private WindowsFirewallState _cachedWindowsFirewallState;

        public NetworkScannerService(
            IWin32 win32, 
            IOperatingSystemService operatingSystemService,
            IEsxServerFactory esxServerFactory,
            IServiceControlManager serviceControlManager,
            IProcessRunnerFactory processRunnerFactory,
            IStatusWriterFactory statusWriterFactory)
        {
            _win32 = win32;
            _esxServerFactory = esxServerFactory;
            _serviceControlManager = serviceControlManager;
            _processRunnerFactory = processRunnerFactory;
            _statusWriterFactory = statusWriterFactory;
            _operatingSystemService = operatingSystemService;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not so serious error to fail everything")]
        public ComputerInfoCollection ScanNetwork()
        {
            // Set only after this call has actually changed settings, so that the finally block
            // restores state only in that case.
            var wasDiscoveryTurnOnHere = false;
            try
            {
                if (!IsNetworkDiscoveryEnabled())
                {
                    if (!TurnOnNetworkDiscovery())
                    {
                        // If discovery cannot be enabled, an empty result is returned.
                        // wasDiscoveryTurnOnHere is still false; TurnOnNetworkDiscovery has already
                        // restored any settings it partly changed.
                        return new ComputerInfoCollection();
                    }

                    wasDiscoveryTurnOnHere = true;
                }

                _logger.Info("Starting network scanning...");

                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var domainName = properties.DomainName;

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // An empty DNS domain selects the workgroup path, which uses server enumeration. A
                // domain-joined machine uses ping results alone and keeps only Server or Renderer
                // entries.
                var computerInfoCollection = string.IsNullOrEmpty(domainName) ? ScanLan() : ScanLanForComputerInAD();
                stopWatch.Stop();

                _logger.Info("Network scanning is finished. The scanning operation took: {0}. {1} unique computers were found in LAN.",
                    stopWatch.Elapsed, computerInfoCollection.Count);

                return computerInfoCollection;
            }
            catch (Exception exception)
            {
                // Any failure is logged rather than thrown. Control then goes through finally,
                // where settings are restored, and falls through to return an empty collection.
                _logger.TraceException(exception, exception.Message);
            }
            finally
            {
                // Runs after the successful return value has been computed, so restoring settings
                // never delays or changes the scan result.
                if (wasDiscoveryTurnOnHere)
                {
                    RestorePreviousSettings();
                }
            }

            return new ComputerInfoCollection();
        }

        public string GetIpAddressByHostName(string hostName)
        {
            // The empty string is the result for a null or empty name, for no addresses, and for
            // resolution errors.
            var result = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(hostName))
                {
                    var addresses = Dns.GetHostAddresses(hostName);
                    if (addresses != null && addresses.Any())
                    {
                        // Takes the first address in the order the resolver returned it. This may
                        // be IPv4 or IPv6.
                        result = addresses.First().ToString();
                    }
                }
            }
            catch (ArgumentException exception)
            {
                _logger.DebugException(exception, "Failed to get ip address by host name: {0}", hostName);
            }
            catch (SocketException exception)
            {
                _logger.DebugException(exception, "Failed to get ip address by host name: {0}", hostName);
            }

            return result;
        }

        public string GetHostNameByIpAddress(string address)
        {
            var hostName = string.Empty;

            IPAddress ipAddress;
            // Input that does not parse as an address skips the lookup and is returned unchanged
            // by the fallback below.
            if (IPAddress.TryParse(address, out ipAddress))
            {
                try
                {
                    var iphost = Dns.GetHostEntry(ipAddress);

                    if (iphost != null)
                    {
                        hostName = iphost.HostName;
                    }
                }
                catch (SocketException)
                {
                }
            }

            // Reverse-lookup failures are swallowed, so the caller gets its own address string
            // back instead of an empty name.
            if (string.IsNullOrEmpty(hostName))
            {
                return address;
            }

            // Keeps only the first label; for example, "build01.corp.local" becomes "build01".
            if(hostName.Contains('.'))
            {
                hostName = hostName.Substring(0, hostName.IndexOf('.'));
            }

            return hostName;
        }

        protected override void Dispose(bool disposing)
        {
            _countdown?.Dispose();

            base.Dispose(disposing);
        }

        private void RestorePreviousSettings()
        {
            // Holds the operating-system service's firewall lock for the whole restore, so the
            // rule, services and firewall state are written back as one step.
            using (_operatingSystemService.LockForChangingFirewallSettings())
            {
                // Only toggles the rule group when it differs from the snapshot, which avoids
                // starting netsh needlessly.
                if (_cachedNetworkDiscoveryRule != IsNetworkDiscoveryRuleEnabled())
                {
                    SetNetworkDiscoveryRuleEnable(_cachedNetworkDiscoveryRule);
                }

                // Service errors are only logged so that the firewall state below is still
                // restored even if a service could not be reverted.
                try
                {
                    ConfigureServicesSettings(_cachedServicesSettings);
                }
                catch (WindowsServiceException servicesException)
                {
                    _logger.WarnException(servicesException, "Network Discovery might not be turned off.");
                }

                // When the operating-system service reports a final firewall state, that state
                // takes precedence over the snapshot taken before the scan.
                if (_operatingSystemService.FinalWindowsFirewallState != null)
                {
                    if (_operatingSystemService.GetWindowsFirewallState() != _operatingSystemService.FinalWindowsFirewallState)
                    {
                        _operatingSystemService.SetWindowsFirewallState((WindowsFirewallState)_operatingSystemService.FinalWindowsFirewallState);
                    }
                }
                else if (_operatingSystemService.GetWindowsFirewallState() != _cachedWindowsFirewallState)
                {
                    _operatingSystemService.SetWindowsFirewallState(_cachedWindowsFirewallState);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok here!")]
        private bool TurnOnNetworkDiscovery()
        {
            // These are the same four services that IsNetworkDiscoveryEnabled requires to be
            // running.
            var servicesNames = new[] { ComputerBrowserServiceName, DnsClientServiceName, SsdpDiscoveryServiceName, UpnpDeviceHostServiceName };
            // The snapshot is taken before anything is changed, so a failure part way through can
            // still be undone.
            CacheServicesSettings(servicesNames);

            // Target for every service: Manual start type and Running.
            var servicesSettings = servicesNames
                .Select(name => new ServiceInfo { ServiceName = name, StartType = WindowsServiceStartType.Manual, Status = ServiceControllerStatus.Running })
                .ToList();

            // Becomes true only once both the firewall state and the rule state have been read.
            // Before that point the cache fields may hold values from an earlier scan, so no
            // restore is attempted.
            var settingsCached = false;
            try
            {
                _cachedWindowsFirewallState = _operatingSystemService.GetWindowsFirewallState();
                _cachedNetworkDiscoveryRule = IsNetworkDiscoveryRuleEnabled(); 
                settingsCached = true;
                if(!_cachedNetworkDiscoveryRule)
                {
                    SetNetworkDiscoveryRuleEnable(true);
                }

                // A Blocked firewall is set to Unchanged so that discovery traffic can pass. The
                // original state is restored afterwards.
                if (_cachedWindowsFirewallState == WindowsFirewallState.Blocked)
                {
                    _operatingSystemService.SetWindowsFirewallState(WindowsFirewallState.Unchanged);
                }

                // Stops at the first service that cannot be configured, throwing
                // WindowsServiceException. Exception types other than the two caught below are not
                // caught here and reach ScanNetwork's handler.
                ConfigureServicesSettings(servicesSettings);
            }
            catch (WindowsServiceException servicesException)
            {
                _logger.WarnException(servicesException, "Network Discovery might not be turned on.");
                if (settingsCached)
                {
                    RestorePreviousSettings();
                }
                return false;
            }
            catch (InvalidOperationException exception)
            {
                _logger.WarnException(exception, "Network Discovery might not be turned on.");
                if (settingsCached)
                {
                    RestorePreviousSettings();
                }
                return false;
            }

            return true;
        }

        private static bool IsNetworkDiscoveryRuleEnabled()
        {
            // Creates the Windows Firewall policy COM object from its ProgID through the
            // NetFwTypeLib interop interface.
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            var firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(policyType);

            // Checks the group only for the currently active profile types, using the same group
            // name that netsh is given in SetNetworkDiscoveryRuleEnable.
            return firewallPolicy.IsRuleGroupEnabled(firewallPolicy.CurrentProfileTypes, "Network Discovery");
        }

        private static bool IsNetworkDiscoveryEnabled()
        {
            var servicesNames = new[] { ComputerBrowserServiceName, DnsClientServiceName, SsdpDiscoveryServiceName, UpnpDeviceHostServiceName };
            var networkDiscoveryEnabled = IsNetworkDiscoveryRuleEnabled();

            var servicesAreRunning = true;
            // Any status other than Running, including StartPending, counts as off. If a service
            // is missing, reading its Status throws InvalidOperationException, which ScanNetwork's
            // catch turns into an empty result.
            foreach (var serviceName in servicesNames)
            {
                using (var sc = new ServiceController(serviceName))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        servicesAreRunning = false;
                    }
                }
            }

            return networkDiscoveryEnabled && servicesAreRunning;
        }

        private ComputerInfoCollection ScanLan()
        {
            var hostName = Dns.GetHostName();

            // With all bits set, the value asks for every server type.
            var neighborComputersInfo = GetNeighborComputersInfo((ServerType)0xFFFFFFFF);

            var output = new ComputerInfoCollection();
            var concurrentComputerInfoDictionary = new ConcurrentDictionary<IPAddress, ComputerInfo>();
            if (neighborComputersInfo != null)
            {
                // Each entry triggers a network probe in CheckIsHypervisor, so the probes run in
                // parallel. A non-VcenterException thrown from a probe surfaces as an
                // AggregateException and ends up in ScanNetwork's catch.
                Parallel.ForEach(neighborComputersInfo, serverInfo =>
                {
                    var type = CheckIsHypervisor(serverInfo.Key.ToString());
                    var serverType = (ServerType)serverInfo.Value.Type;

                    var osType = DetermineOperatingSystemType(serverType);
                    var serverOptions = serverType.HasFlag(ServerType.SvVersionsLanmanServer)
                        ? ServerOptions.IsLanManServerInstalled : ServerOptions.Unknown;

                    // Excludes the local machine by name. An entry without a name is kept only
                    // when it answers as a VMware host, and in that case its host name is the IP
                    // string.
                    if (!string.Equals(serverInfo.Value.ServerName, hostName, StringComparison.OrdinalIgnoreCase)
                        && (!string.IsNullOrEmpty(serverInfo.Value.ServerName) || type != HypervisorType.Unknown))
                    {
                        // Keys come from the source dictionary, so they are already unique and
                        // TryAdd does not drop entries here.
                        concurrentComputerInfoDictionary.TryAdd(serverInfo.Key, new ComputerInfo
                        {
                            IpAddress = serverInfo.Key,
                            HostName = type == HypervisorType.Unknown ? serverInfo.Value.ServerName : serverInfo.Key.ToString(),
                            OsType = osType,
                            ServerOptions = serverOptions,
                            HypervisorType = type
                        });
                    }
                });

                // The output follows the concurrent dictionary's enumeration order, not the input
                // order.
                foreach (var computerInfo in concurrentComputerInfoDictionary)
                {
                    output.Add(computerInfo.Value);
                }
            }

            return output;
        }

        private ComputerInfoCollection ScanLanForComputerInAD()
        {
            _logger.Debug("Trying to get all IP and MAC addresses of devices on LAN...");
            var devicesList = _win32.GetAllDevicesOnLAN();
            _logger.Debug("{0} items have been received. Trying to ping them...", devicesList.Count);

            var pingingDevices = PingAddresses(devicesList);
            _logger.Debug("{0} of them are pinged.", pingingDevices.Count);

            var output = new ComputerInfoCollection();
            var concurrentComputerInfoDictionary = new ConcurrentDictionary<IPAddress, ComputerInfo>();

            var hostName = Dns.GetHostName();
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var domainName = properties.DomainName;
            // Pinged names come from reverse DNS and may be fully qualified, so the local machine
            // is matched both as "pc1" and as "pc1.corp.local".
            var fullComputerName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", hostName, domainName);

            if (pingingDevices != null)
            {
                Parallel.ForEach(pingingDevices, pingingDevice =>
                {
                    if (!string.Equals(pingingDevice.Value.DeviceName, hostName, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(pingingDevice.Value.DeviceName, fullComputerName, StringComparison.OrdinalIgnoreCase))
                    {
                        var type = pingingDevice.Value.DeviceType;
                        var osType = DetermineOperatingSystemType(type);
                        var serverOptions = type.HasFlag(ServerType.SvVersionsLanmanServer)
                            ? ServerOptions.IsLanManServerInstalled : ServerOptions.Unknown;
                        var hypervisorType = CheckIsHypervisor(pingingDevice.Key.ToString());

                        // Only entries classified as Server or Renderer are kept. An unnamed
                        // device is still added when it answers as a VMware host.
                        if ((osType == OsType.Server || osType == OsType.Renderer) && (!string.IsNullOrEmpty(pingingDevice.Value.DeviceName)
                            || hypervisorType != HypervisorType.Unknown))
                        {
                            concurrentComputerInfoDictionary.TryAdd(pingingDevice.Key, new ComputerInfo
                            {
                                IpAddress = pingingDevice.Key,
                                HostName = hypervisorType == HypervisorType.Unknown ? pingingDevice.Value.DeviceName : pingingDevice.Key.ToString(),
                                OsType = osType,
                                ServerOptions = serverOptions,
                                HypervisorType = hypervisorType
                            });
                        }
                    }
                });

                foreach (var computerInfo in concurrentComputerInfoDictionary)
                {
                    output.Add(computerInfo.Value);
                }
            }

            return output;
        }

        private static OsType DetermineOperatingSystemType(ServerType serverType)
        {
            // Any one of these four flags marks the entry as a server.
            var isServer = serverType.HasFlag(ServerType.SvTypeServer) ||
                            serverType.HasFlag(ServerType.SvTypeDomainCtrl) ||
                            serverType.HasFlag(ServerType.SvTypeDomainBakCtrl) ||
                            serverType.HasFlag(ServerType.SvTypeLocalListOnly);

            // A print-server flag also leads to Server in the final line.
            var isHypervisor = serverType.HasFlag(ServerType.SvTypePrintServer);

            // Checked first, so a domain-member or NT flag yields Renderer even when server flags
            // are also set; for example, SvTypeServer with SvTypeNt gives Renderer.
            if (serverType.HasFlag(ServerType.SvTypeDomainMember) || serverType.HasFlag(ServerType.SvTypeNt))
            {
                return OsType.Renderer;
            }

            return isServer || isHypervisor ? OsType.Server : OsType.Unknown;
        }

        private Dictionary<IPAddress, ServerInfo> GetNeighborComputersInfo(ServerType type)
        {
            _logger.Debug("Trying to get server's details...");

            ServerInfo[] machinesInfo = null;
            // Up to three calls are made with no delay between them, stopping at the first
            // non-null result. If every call returns null, every pinged device below gets a
            // name-only entry.
            for (var tryCounter = 0; tryCounter < GetServerInfoRetryCounter; tryCounter++)
            {
                machinesInfo = _win32.GetServerInfo(null, type);

                if (machinesInfo != null)
                {
                    _logger.Debug("Details of {0} servers have been received from {1} try.", machinesInfo.Length, tryCounter + 1);
                    break;
                }
            }

            _logger.Debug("Trying to get all IP and MAC addresses of devices on LAN...");
            var devicesList = _win32.GetAllDevicesOnLAN();
            _logger.Debug("{0} items have been received. Trying to ping them...", devicesList.Count);

            var pingingDevices = PingAddresses(devicesList);
            _logger.Debug("{0} of them are pinged.", pingingDevices.Count);

            var mixedResults = new Dictionary<IPAddress, ServerInfo>();
            // The result is keyed by the addresses that answered a ping. Enumerated servers that
            // did not answer are dropped.
            foreach (var pingingDevice in pingingDevices)
            {
                // Matches an enumerated server to a pinged device by name, ignoring case. A match
                // contributes the full ServerInfo, including its type flags.
                if (machinesInfo != null && machinesInfo.Any(x => string.Equals(x.ServerName, pingingDevice.Value.DeviceName, StringComparison.OrdinalIgnoreCase)))
                {
                    var itemInfo = machinesInfo.FirstOrDefault(x => x.ServerName.Equals(pingingDevice.Value.DeviceName, StringComparison.OrdinalIgnoreCase));
                    mixedResults.Add(pingingDevice.Key, itemInfo);
                }
                else
                {
                    // An unmatched device gets only its name. Its Type stays at its default value,
                    // so ScanLan classifies it from no type bits.
                    var itemInfo = new ServerInfo
                    {
                        ServerName = pingingDevice.Value.DeviceName
                    };
                    mixedResults.Add(pingingDevice.Key, itemInfo);
                }
            }

            return mixedResults;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Unsuccessful attempt to ping a invalid ip should not lead to fail everything.")]
        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase", Justification = "It's ok!")]
        private Dictionary<IPAddress, DeviceInfo> PingAddresses(Dictionary<IPAddress, DeviceInfo> devicesList)
        {
            // The lock covers the sends, the wait and the post-processing, because PingCompleted
            // writes to fields that the next call resets.
            lock (_locker)
            {
                var pingingDevicesInfo = new Dictionary<IPAddress, DeviceInfo>();
                // Starting at one keeps Wait from returning while sends are still being queued,
                // and keeps AddCount legal, since AddCount throws once the count has reached zero.
                // For three devices the count rises to 4; three callbacks bring it to 1, and the
                // final Signal brings it to 0.
                _countdown = new CountdownEvent(1);
                _pingingDevicesDictionary.Clear();

                foreach (var device in devicesList)
                {
                    using (var sender = new Ping())
                    {
                        var options = new PingOptions { DontFragment = true };
                        // PingCompleted is attached to every Ping object, and each completion
                        // decrements the countdown.
                        sender.PingCompleted += PingCompleted;

                        _countdown.AddCount();

                        try
                        {
                            sender.SendAsync(device.Key, PingTimeout, _pingBuffer, options);
                        }
                        catch (Exception)
                        {
                            // A send that throws produces no callback, so its added count is
                            // released here to keep Wait from blocking forever.
                            _countdown.Signal();
                        }
                    }
                }

                // Releases the initial count of one that was taken when the event was created.
                _countdown.Signal();
                _countdown.Wait();

                _pingingDevicesDictionary.ToList().ForEach(x =>
                {
                    // Keeps only addresses that were in the input list. A non-empty name is kept
                    // once, so when two addresses resolve to the same host only the first one
                    // enumerated survives; entries with empty names are all kept.
                    if (devicesList.ContainsKey(x.Key) && (pingingDevicesInfo.All(device => device.Value.DeviceName != x.Value) || string.IsNullOrEmpty(x.Value)))
                    {
                        var currentDeviceInfo = devicesList[x.Key];
                        var computerInfo = new DeviceInfo
                        {
                            PhysicalAddress = currentDeviceInfo.PhysicalAddress,
                            DeviceName = x.Value,
                            DeviceType = ServerType.None
                        };
                        pingingDevicesInfo.Add(x.Key, computerInfo);
                    }
                });

                var result = new Dictionary<IPAddress, DeviceInfo>();
                Parallel.ForEach(pingingDevicesInfo, info =>
                {
                    if (info.Key != null && !string.IsNullOrEmpty(info.Key.ToString()))
                    {
                        // Looks up the type by device name for each device in parallel.
                        var serverType = _win32.GetServerType(info.Value.DeviceName);
                        
                        var computerInfo = new DeviceInfo
                        {
                            DeviceName = info.Value.DeviceName,
                            DeviceType = serverType,
                            PhysicalAddress = info.Value.PhysicalAddress
                        };
                        // A plain Dictionary is not thread-safe, so parallel adds are serialized
                        // on it.
                        lock (result)
                        {
                            result.Add(info.Key, computerInfo);
                        }
                    }
                });

                return result;
            }
        }

        private void PingCompleted(object sender, PingCompletedEventArgs e)
        {
            // Only successful replies are recorded. Timeouts and errors still reach the Signal
            // below.
            if (e.Reply != null && e.Reply.Status == IPStatus.Success)
            {
                var ipaddress = e.Reply.Address.ToString();
                string hostName;
                try
                {
                    // The name comes from reverse DNS on the replying address, not on the address
                    // that was sent.
                    var iphost = Dns.GetHostEntry(ipaddress);
                    hostName = iphost.HostName;
                }
                catch (SocketException)
                {
                    hostName = string.Empty;
                }

                // TryAdd keeps the first name recorded for an address. The dictionary is a field
                // and is cleared at the start of each scan.
                _pingingDevicesDictionary.TryAdd(e.Reply.Address, hostName);
            }

            // Signals for every completion, whether it succeeded or not, so the count matches the
            // AddCount made for each send.
            _countdown.Signal();
        }

        private HypervisorType CheckIsHypervisor(string serverAddress)
        {
            // The value is passed as the port argument of GetInfo.
            const int defaultVmWareEsxServerPort = -1;
            try
            {
                using (var esxServer = _esxServerFactory.Create())
                {
                    var esxServerInfo = esxServer.GetInfo(serverAddress, defaultVmWareEsxServerPort);
                    // ESX, ESXi and vCenter hosts all count as VMware. Any other host type gives
                    // Unknown.
                    if (esxServerInfo.HostType == EsxHostType.Esx || esxServerInfo.HostType == EsxHostType.Esxi
                        || esxServerInfo.HostType == EsxHostType.Vcenter)
                    {
                        return HypervisorType.VmWare;
                    }
                }
            }
            catch (VcenterException)
            {
            }

            return HypervisorType.Unknown;
        }

        private void CacheServicesSettings(string[] servicesNames)
        {
            // A new list replaces the previous scan's snapshot.
            _cachedServicesSettings = new List<ServiceInfo>();
            foreach(var serviceName in servicesNames)
            {
                var startType = GetWindowsServiceStartType(serviceName);
                // A null start type, meaning the service is missing or could not be queried,
                // leaves that service out of the snapshot.
                if (startType != null)
                {
                    var serviceInfo = new ServiceInfo
                    {
                        ServiceName = serviceName,
                        StartType = (WindowsServiceStartType)startType,
                        Status = _serviceControlManager.OpenService(serviceName).Status
                    };
                    _cachedServicesSettings.Add(serviceInfo);   
                }
            }
        }

        private void SetNetworkDiscoveryRuleEnable(bool enable)
        {
            // For example, enable=true produces the argument "... new enable=Yes".
            var enableNetworkDiscoveryInFirewallRule = enable ? "Yes" : "No";
            var argument = string.Format(CultureInfo.InvariantCulture, "advfirewall firewall set rule group=\"Network Discovery\" new enable={0}", enableNetworkDiscoveryInFirewallRule);

            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();
            var statusWriter = _statusWriterFactory.Create(outputBuilder, errorBuilder);

            var networkDiscoveryProcessStartInfo = new ProcessStartInfo(NetshFileName, argument)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // The runner's output and errors are captured into the two builders through the status
            // writer.
            using (var networkDiscoveryProcessRunner = _processRunnerFactory.Create(networkDiscoveryProcessStartInfo, statusWriter, false))
            {
                networkDiscoveryProcessRunner.Start();

                var errorCode = 0;
                var errorMessage = string.Empty;

                try
                {
                    // Only an InvalidOperationException from Wait is caught, and it is only
                    // traced. The method never reports failure, so a rule change that fails does
                    // not stop the caller.
                    networkDiscoveryProcessRunner.Wait();
                }
                catch (InvalidOperationException)
                {
                    errorCode = networkDiscoveryProcessRunner.ExitCode;
                    errorMessage = errorBuilder.ToString();

                    _logger.Trace("Netsh process failed to execute command '{0}' with error code {1}, output {2}", argument, errorCode, errorMessage);
                }
            }
        }

        private void ConfigureServicesSettings(List<ServiceInfo> servicesSettings)
        {
            // A null list, such as a snapshot that was never taken, does nothing.
            if (servicesSettings != null)
            {
                foreach(var service in servicesSettings)
                {
                    // The start type is changed before the status, so that a service that is being
                    // started is not left Disabled.
                    _win32.ChangeWindowsServiceStartType(service.ServiceName, service.StartType);
                    try
                    {
                        using (var sc = new ServiceController(service.ServiceName))
                        {
                            switch (service.Status)
                            {
                                // A target of Stopped or StopPending stops the service. Every
                                // other target starts it and waits up to 60 seconds.
                                case ServiceControllerStatus.Stopped:
                                case ServiceControllerStatus.StopPending:
                                    if (sc.Status != ServiceControllerStatus.Stopped)
                                    {
                                        sc.Stop();
                                        sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, ServiceStartTimeoutInSeconds));
                                    }
                                    break;
                                default:
                                    if (sc.Status != ServiceControllerStatus.Running)
                                    {
                                        sc.Start();
                                        sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, ServiceStartTimeoutInSeconds));
                                    }
                                    break;
                            }

                            // The status after waiting must equal the target exactly. A
                            // WaitForStatus timeout also throws, and both cases are wrapped by the
                            // catch below.
                            if (sc.Status != service.Status)
                            {
                                throw new WindowsServiceException();
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        var message = string.Format(CultureInfo.CurrentCulture, "{0} might not be configured.", service.ServiceName);
                        throw new WindowsServiceException(message, exp);
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok!")]
        private static WindowsServiceStartType? GetWindowsServiceStartType(string serviceName)
        {
            // A WQL query against the Win32_Service WMI class, matched on the service name.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Win32_Service WHERE Name = '{0}'", serviceName);
            try
            {
                using (var mos = new ManagementObjectSearcher(query))
                {
                    using (var moc = mos.Get())
                    {
                        var moItem = moc.OfType<ManagementObject>().FirstOrDefault();

                        // No matching service gives null, which CacheServicesSettings treats as a
                        // service to skip.
                        if (moItem == null)
                        {
                            return null;
                        }

                        switch (moItem.GetPropertyValue("StartMode").ToString())
                        {
                            case "Boot":
                                return WindowsServiceStartType.Boot;
                            case "System":
                                return WindowsServiceStartType.System;
                            case "Auto":
                                return WindowsServiceStartType.Auto;
                            case "Manual":
                                return WindowsServiceStartType.Manual;
                            case "Disabled":
                                return WindowsServiceStartType.Disabled;
                        }

                        // A StartMode value not listed above maps to Disabled.
                        return WindowsServiceStartType.Disabled;
                    }
                }
            }
            catch (Exception)
            {
                // Any WMI failure also gives null, so the service is left out of the snapshot
                // rather than failing the scan.
                return null;
            }
        }

        /// <summary>
        /// One service's target state or saved state. As a struct, each instance in a list is a
        /// separate copy.
        /// </summary>
        private struct ServiceInfo
        {
            public string ServiceName;

            public WindowsServiceStartType StartType;

            public ServiceControllerStatus Status;
        }
    }
}
