/*
 * Collects Exchange metadata for a remote Windows host by combining WMI and Active Directory. WMI
 * first decides whether the Exchange service and product are both present and whether the version
 * is one of four supported ones. Only then is the host's short machine name resolved, through
 * failover cluster nodes, name resolution or WMI. That name is used as the cn in LDAP searches for
 * the server object and its mail-store copies, first against the host itself and then against the
 * domain controller that WMI reports. For a DAG member, the DAG object and the servers in its
 * backlink attribute are read from the same directory server, and that object replaces the locally
 * detected server; the summary methods stop after detection and a credential check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Replay.Common.Contracts.AD;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.AD;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using WCFClientBase;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Replay.Common.Implementation.Metadata.Exchange
{
/// <summary>
/// The class holds no state besides the three injected factories and a static logger; each public
/// call creates its own WMI and directory wrappers.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
	"Microsoft.Maintainability",
	"CA1506:AvoidExcessiveClassCoupling",
	Justification = "Appleared after migration to latest CA")]
public class RemoteExchangeMetadataService : IRemoteExchangeMetadataService
{
    /// <summary>
    /// Service name passed to WMI GetServiceInfo in DetectExchange; this service and the product
    /// named below must both be found for Exchange to count as detected.
    /// </summary>
    private const string ExchangeServicePattern = "MSExchangeIS";
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    private const string ExchangeProductName = "Microsoft Exchange Server";
    /// <summary>
    /// LDAP filter for the server object; {0} is filled with the short machine name from
    /// GetMachineName, the text before its first dot.
    /// </summary>
    private const string ActiveDirectoryExchangeServerQuery = "(&(objectCategory=msExchExchangeServer)(cn={0}))";
    /// <summary>
    /// LDAP filter for database copies whose cn equals the server name; GetMailStores reads the
    /// parent object of each match and turns it into a MailStore.
    /// </summary>
    private const string ActiveDirectoryMailStoreQuery = "(&(objectCategory=msExchMDBCopy)(objectClass=msExchMDBCopy)(cn={0}))";
    /// <summary>
    /// Substrings that GetMailStoreType searches for in each objectClass value, with an ordinal,
    /// case-sensitive comparison; Public is tested before Private for each value.
    /// </summary>
    private const string PublicTypePattern = "Public";
    private const string PrivateTypePattern = "Private";
    /// <summary>
    /// These factories are used per call; the directory factory is called with an address for
    /// lookups and without one for credential validation.
    /// </summary>
    private readonly IActiveDirectoryFactory _activeDirectoryFactory;
    private readonly IWmiWrapperFactory _wmiWrapperFactory;
    private readonly IWindowsFailoverClusterHelperFactory _windowsFailoverClusterHelperFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteExchangeMetadataService"/> class.
    /// </summary>
    /// <param name="activeDirectoryFactory">The active directory factory.</param>
    /// <param name="wmiWrapperFactory">The WMI wrapper factory.</param>
    /// <param name="windowsFailoverClusterHelperFactory">The windows failover cluster helper factory.</param>
    public RemoteExchangeMetadataService(
        IActiveDirectoryFactory activeDirectoryFactory,
        IWmiWrapperFactory wmiWrapperFactory,
        IWindowsFailoverClusterHelperFactory windowsFailoverClusterHelperFactory)
    {
        _activeDirectoryFactory = activeDirectoryFactory;
        _wmiWrapperFactory = wmiWrapperFactory;
        _windowsFailoverClusterHelperFactory = windowsFailoverClusterHelperFactory;
    }

    /// <summary>
    /// Iterate all exchange Mail store's and returns list of Exchange mail store paths.
    /// </summary>
    /// <param name="adsi">The ADSI wrapper.</param>
    /// <param name="parentDnPath">The parent distinguished path.</param>
    /// <param name="cn">The common name.</param>
    /// <returns>List of Exchange mail store paths.</returns>
    [SuppressMessage(
        "Microsoft.Naming",
        "CA2204:Literals should be spelled correctly",
        MessageId = "objectClass",
        Justification = "Not a typo")]
    private static MailStoreCollection GetMailStores(IActiveDirectory adsi, string parentDnPath, string cn)
    {
        // Works in two passes: the LDAP search only collects parent DNs, and each parent is read
        // afterwards with GetObject, so the store reads happen outside the search callback.
        MailStoreCollection mailStores = new MailStoreCollection();

        // Example: cn "EX01" gives
        // (&(objectCategory=msExchMDBCopy)(objectClass=msExchMDBCopy)(cn=EX01)).
        string mailFilter = string.Format(
            CultureInfo.InvariantCulture,
            ActiveDirectoryMailStoreQuery,
            cn);

        var mailStoreCollectionPath = new List<string>();
        adsi.FindObjects(
            mailFilter,
            searchResult =>
            {
                // Each match adds the DN of its parent; a search with no matches leaves the list
                // empty, and the method then returns an empty collection.
                string databasePath = adsi.GetParentDistinguishedName(searchResult.GetString("distinguishedName"));
                mailStoreCollectionPath.Add(databasePath);
            });

        foreach (string dnPath in mailStoreCollectionPath)
        {
            adsi.GetObject(
                dnPath,
                properties =>
                {
                    // parentDnPath is the server's DN, which GetMailStore compares with
                    // msExchOwningServer to set IsOwner.
                    MailStore mailStore = GetMailStore(properties, parentDnPath);
                    mailStores.Add(mailStore);
                });
        }

        return mailStores;
    }

    /// <summary>
    /// Gets the mail store.
    /// </summary>
    /// <param name="propertyCollection">The property collection.</param>
    /// <param name="parentDnPath">The parent distinguished path.</param>
    /// <returns>The Mail store object.</returns>
    private static MailStore GetMailStore(QueryResult propertyCollection, string parentDnPath)
    {
        // Path attributes go into one of each pair of properties and are mirrored into the other
        // just below, so both copies start equal to the directory value.
        var result = new MailStore
        {
            CommonName = propertyCollection.GetString("cn"),
            DistinguishedName = propertyCollection.GetString("distinguishedName"),
            LogPrefix = propertyCollection.GetString("msExchESEParamBaseName"),
            Name = propertyCollection.GetString("name"),
            ObjectGuid = propertyCollection.GetGuid("objectGUID"),
            DisplayLogFilePath = propertyCollection.GetString("msExchESEParamLogFilePath"),
            ExchangeDatabasePath = propertyCollection.GetString("msExchEDBFile"),
            SystemPath = propertyCollection.GetString("msExchESEParamSystemPath")
        };

        //Initialize for eventual later use
        result.LogFilePath = result.DisplayLogFilePath;
        result.DisplayExchangeDatabasePath = result.ExchangeDatabasePath;
        result.DisplaySystemPath = result.SystemPath;

        // IsOwner is set only when the attribute exists, and is true only for an exact,
        // case-sensitive match of the owning server DN with the DN passed in; otherwise it keeps
        // its default.
        if (propertyCollection.Contains("msExchOwningServer"))
        {
            string owningServerPath = propertyCollection.GetString("msExchOwningServer");
            result.IsOwner = string.Equals(owningServerPath,
                                          parentDnPath,
                                          StringComparison.Ordinal);
        }

        if (propertyCollection.Contains("msExchMasterServerOrAvailabilityGroup"))
        {
            string masterServerOrAvailabilityGroup = propertyCollection.GetString("msExchMasterServerOrAvailabilityGroup");

            // DagName is the first name in the link. "CN=DAG1,CN=Database Availability Groups,..."
            // becomes "DAG1,Database Availability Groups,..." once every "CN=" is removed, and the
            // text before the first comma, "DAG1", is kept.
            if (!string.IsNullOrWhiteSpace(masterServerOrAvailabilityGroup))
            {
                masterServerOrAvailabilityGroup = masterServerOrAvailabilityGroup.Replace("CN=", string.Empty);
                int coma = masterServerOrAvailabilityGroup.IndexOf(',');
                result.DagName = masterServerOrAvailabilityGroup.Substring(0, coma);
            }
        }

        // The whole multi-valued objectClass attribute is passed through the indexer rather than
        // GetString, so every class name can be checked.
        result.MailStoreType = GetMailStoreType(propertyCollection["objectClass"]);
        return result;
    }

    private static MailStoreType GetMailStoreType(System.Collections.IEnumerable objectClass)
    {
        // Walks the values in order and returns at the first one containing either pattern. For
        // example, ["top", "msExchMDB", "msExchPrivateMDB"] returns Information at the third
        // value; if no value matches, the result is Unknown.
        foreach (var item in objectClass)
        {
            string stringValue = ConvertExtensions.ToInvariantString(item);
            if (stringValue.Contains(PublicTypePattern))
            {
                return MailStoreType.PublicFolders;
            }

            if (stringValue.Contains(PrivateTypePattern))
            {
                return MailStoreType.Information;
            }
        }

        return MailStoreType.Unknown;
    }

    /// <summary>
    /// Gets the exchange server.
    /// </summary>
    /// <param name="searchResult">The <see cref="QueryResult"/> object.</param>
    /// <returns>The exchage server information.</returns>
    private static ExchangeServer GetExchangeServer(QueryResult searchResult)
    {
        // InstallPath and DataPath start as copies of the same directory attributes as their
        // Display counterparts.
        var result = new ExchangeServer
        {
            CommonName = searchResult.GetString("cn"),
            DisplayName = searchResult.GetString("adminDisplayName"),
            DistinguishedName = searchResult.GetString("distinguishedName"),
            ObjectGuid = searchResult.GetGuid("objectGUID"),
            SerialNumber = searchResult.GetString("serialNumber"),
            DisplayInstallPath = searchResult.GetString("msExchInstallPath"),
            InstallPath = searchResult.GetString("msExchInstallPath"),
            DisplayDataPath = searchResult.GetString("msExchDataPath"),
            DataPath = searchResult.GetString("msExchDataPath")
        };

        // The version comes from an ordinal prefix test on serialNumber: "Version 15.1 (Build
        // ...)" matches only the 15.1 branch and gives E2K16. Any other text, an empty string
        // included, throws UnknownExchangeVersionException instead of yielding Unknown.
        if (result.SerialNumber.StartsWith("Version 6.5", StringComparison.Ordinal))
        {
            result.Version = ExchangeServerVersion.E2K3;
        }
        else if (result.SerialNumber.StartsWith("Version 8.", StringComparison.Ordinal))
        {
            result.Version = ExchangeServerVersion.E2K7;
        }
        else if (result.SerialNumber.StartsWith("Version 14.", StringComparison.Ordinal))
        {
            result.Version = ExchangeServerVersion.E2K10;
        }
        else if (result.SerialNumber.StartsWith("Version 15.0", StringComparison.Ordinal))
        {
            result.Version = ExchangeServerVersion.E2K13;
        }
        else if (result.SerialNumber.StartsWith("Version 15.1", StringComparison.Ordinal))
        {
            result.Version = ExchangeServerVersion.E2K16;
        }
        else if (result.SerialNumber.StartsWith("Version 15.2", StringComparison.Ordinal))
        {
            result.Version = ExchangeServerVersion.Office365;
        }
        else
        {
            throw new UnknownExchangeVersionException(result.SerialNumber);
        }

        // ClusterType is first taken from msExchClusterStorageType when that attribute is present.
        // A non-blank DAG link checked next overrides it with DAG, so the order of these two
        // blocks decides the result.
        if (searchResult.Contains("msExchClusterStorageType"))
        {
            result.ClusterType = ExchangeMetadataService.GetExchangeClusterType(searchResult.GetInt("msExchClusterStorageType"));
        }

        if (searchResult.Contains("msExchMDBAvailabilityGroupLink"))
        {
            // DagLink is stored even when blank, but only a non-blank value switches the type to
            // DAG, and that is what the public GetExchangeMetadata checks before reading the DAG.
            result.DagLink = searchResult.GetString("msExchMDBAvailabilityGroupLink");
            if (!string.IsNullOrWhiteSpace(result.DagLink))
            {
                result.ClusterType = ExchangeClusterType.DAG;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the Exchange-specific credentials when they are set, otherwise the default ones.
    /// Null means there is no container or neither credential, and both public methods turn that
    /// into an error result.
    /// </summary>
    private static BaseCredentials SelectCredentials(MetadataCredentials metadataCredentials)
    {
        if (metadataCredentials == null)
        {
            return null;
        }

        if (metadataCredentials.ExchangeCredentials != null)
        {
            return metadataCredentials.ExchangeCredentials;
        }

        return metadataCredentials.DefaultCredentials;
    }

    /// <summary>
    /// Runs the full path: select credentials, detect Exchange over WMI, read the server from
    /// Active Directory and, for a DAG member, the whole DAG. Exceptions raised during the
    /// directory phase are logged and stored in ErrorDetails of the detection result.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Design",
        "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "I want all.")]
    public ExchangeMetadata GetExchangeMetadata(
        string host,
        IEnumerable<string> guestAddresses,
        MetadataCredentials metadataCredentials)
    {
        _logger.Trace("Getting Exchange metadata");

        BaseCredentials exchangeCredentials = SelectCredentials(metadataCredentials);

        // With no usable credentials nothing remote is contacted; the result carries only an
        // ArgumentException in ErrorDetails.
        if (exchangeCredentials == null)
        {
            var result = new ExchangeMetadata();
            string errorMessage = MetadataLocalization.EmptyCredentials;
            result.ErrorDetails = new ServerError(new ArgumentException(errorMessage));
            return result;
        }

        // WMI always uses DefaultCredentials, even when Exchange credentials were selected; those
        // are kept for the cluster and directory calls. It connects to root\cimv2 with packet
        // privacy.
        IWmiWrapper wmiWrapper = _wmiWrapperFactory.Create(host, metadataCredentials.DefaultCredentials.UserName, metadataCredentials.DefaultCredentials.PasswordDecrypted, @"\root\cimv2", AuthenticationLevel.PacketPrivacy);
        var metadata = DetectExchange(wmiWrapper);
        // A missing installation, an unsupported version and a detection error all return here
        // with the detection result and no directory access.
        if (!metadata.IsExchangeInstalled)
        {
            return metadata;
        }

        _logger.Trace("Exchange server detected.");

        try
        {
            string domainControllerAddress;
            // domainControllerAddress comes back as whichever server answered the lookup, so the
            // DAG read below goes to the same directory server.
            ExchangeServer extendedMetadata = GetExchangeMetadata(host, guestAddresses, exchangeCredentials, wmiWrapper, out domainControllerAddress);

            if (extendedMetadata != null)
            {
                // Only a server whose type ended up as DAG with a non-blank link takes the DAG
                // route; any other server read from the directory replaces the detected one
                // directly.
                if (extendedMetadata.ClusterType == ExchangeClusterType.DAG &&
                    !string.IsNullOrWhiteSpace(extendedMetadata.DagLink))
                {
                    var dagMetadata = GetDatabaseAvailabilityGroupInternal(exchangeCredentials, extendedMetadata, domainControllerAddress);
                    if (dagMetadata != null)
                    {
                        // After the merge, metadata.ExchangeServer is the DAG object itself, with
                        // Platform and IsServiceRunning copied from local detection.
                        MergeExchangeServerMetadata(metadata, dagMetadata);
                        // Matching uses the objectGUID of the server from the first lookup. If no
                        // member matches, the DAG object keeps its own paths and the Version
                        // copied from extendedMetadata.
                        ExchangeServer dagExchangeServer = dagMetadata.ExchangeServers.FirstOrDefault(x => x.ObjectGuid == extendedMetadata.ObjectGuid);
                        if (dagExchangeServer != null)
                        {
                            //metadata.ExchangeServer is not extendedMetadata
                            //we are trying to copy vital metadata to point on this dag instance of server
                            metadata.ExchangeServer.InstallPath = dagExchangeServer.InstallPath;
                            metadata.ExchangeServer.DataPath = dagExchangeServer.DataPath;
                            metadata.ExchangeServer.Version = dagExchangeServer.Version;
                        }
                    }
                }
                else
                {
                    MergeExchangeServerMetadata(metadata, extendedMetadata);
                }
            }
            else
            {
                // The helper returns null when no supported server matches the machine name.
                _logger.Warn("Failed to get Active Directory Exchange metadata for {1}@{0}.", host, exchangeCredentials.UserName);
            }
        }
        catch (Exception e)
        {
            // Exceptions from machine-name resolution and from both directory attempts land here;
            // the detection result is still returned, with the error attached.
            _logger.DebugException(e, "Failed to retrieve information from Active Directory.");
            metadata.ErrorDetails = new ServerError(e);
        }

        return metadata;
    }

    /// <summary>
    /// Gets the exchange metadata.
    /// </summary>
    /// <param name="host">The host name.</param>
    /// <param name="guestAddresses">The list of guest addresses.</param>
    /// <param name="exchangeCredentials">Credentials for service request.</param>
    /// <param name="wmiWrapper">WMI wrapper.</param>
    /// <param name="domainControllerAddress">The domain controller which provides exchange metadata.</param>
    /// <returns>The exchange metadata.</returns>        
    private ExchangeServer GetExchangeMetadata(string host, IEnumerable<string> guestAddresses, BaseCredentials exchangeCredentials, IWmiWrapper wmiWrapper, out string domainControllerAddress)
    {
        // The name is resolved once, before the directory lookups, so a failure here is not
        // retried against the domain controller.
        string virtualMachineHost = GetMachineName(host, guestAddresses, exchangeCredentials, wmiWrapper);

        try
        {
            // The first attempt binds to the host itself as the directory server. The out value is
            // set before the call, so it holds the host when that lookup succeeds.
            domainControllerAddress = host;
            return GetExchangeServer(host, virtualMachineHost, exchangeCredentials);
        }
        catch (ActiveDirectoryException e)
        {
            _logger.TraceException(e, "Failed to get exchange metadata from '{0}'", host);
            // Only ActiveDirectoryException triggers the fallback to the domain controller
            // reported by WMI DomainInfo. A null DomainInfo ends the attempt with a new
            // ActiveDirectoryException that wraps the first error, and a failure of the second
            // lookup reaches the caller.
            DomainInfo domainInfo = wmiWrapper.DomainInfo;

            if (domainInfo == null)
            {
                throw new ActiveDirectoryException(ActiveDirectoryLocalization.NotDomainAddress, e);
            }

            _logger.Debug("Trying to get exchange metadata from '{0}'", domainInfo.DomainControllerAddress);

            domainControllerAddress = domainInfo.DomainControllerAddress;
            return GetExchangeServer(domainInfo.DomainControllerAddress, virtualMachineHost, exchangeCredentials);
        }
    }

    /// <summary>
    /// Detects the exchange.
    /// </summary>
    /// <param name="wmiWrapper">The <see cref="IWmiWrapper"/> object.</param>
    /// <returns>The <see cref="ExchangeMetadata"/> object.</returns>    
    [SuppressMessage(
        "Microsoft.Design",
        "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "I need all.")]
    private static ExchangeMetadata DetectExchange(IWmiWrapper wmiWrapper)
    {
        // A fresh result is returned in every case: it is empty when the service or product is
        // missing, carries ErrorDetails when WMI throws, and is filled only for a supported
        // version.
        var result = new ExchangeMetadata();

        try
        {
            ServiceInfo serviceInfo = wmiWrapper.GetServiceInfo(ExchangeServicePattern);

            ProductInfo productInfo = wmiWrapper.GetProductInfoByName(ExchangeProductName);

            // A missing service or product is not an error: IsExchangeInstalled stays at its
            // default and ErrorDetails stays unset.
            if (serviceInfo == null || productInfo == null)
            {
                return result;
            }

            // 15.1 and 15.2 (2016, 2019) become 151 and 152, as the local service reads file versions.
            int majorVersion = productInfo.Version.Major == 15 && productInfo.Version.Minor != 0 ? 150 + productInfo.Version.Minor : productInfo.Version.Major;
            // Major 14 with any minor gives 14, and 15.0 gives 15. GetVersion turns the number
            // into an enum member only if the enum defines that value.
            ExchangeServerVersion exchangeVersion = GetVersion(majorVersion);
            // Any version other than these four, Unknown included, leaves IsExchangeInstalled
            // false and ExchangeServer unassigned, so both public methods stop after detection.
            result.IsExchangeInstalled = exchangeVersion == ExchangeServerVersion.E2K10 ||
                                         exchangeVersion == ExchangeServerVersion.E2K13 ||
                                         exchangeVersion == ExchangeServerVersion.E2K16 ||
                                         exchangeVersion == ExchangeServerVersion.Office365;

            if (result.IsExchangeInstalled)
            {
                result.ExchangeServer = new ExchangeServer
                {
                    Version = exchangeVersion,
                    IsServiceRunning = serviceInfo.Started
                };

                // InstallPath is the directory of the service executable path reported by WMI, and
                // the product's InstallSource fills both VolumeName arguments. Both values are
                // lost whenever the directory lookup returns a server, because
                // MergeExchangeServerMetadata replaces the whole object.
                result.ExchangeServer.InstallPath = Path.GetDirectoryName(serviceInfo.PathName);
                result.ExchangeServer.InstallVolume = new VolumeName(productInfo.InstallSource, productInfo.InstallSource);
            }
        }
        catch (Exception e)
        {
            // An exception thrown after IsExchangeInstalled was set leaves it true alongside the
            // recorded error.
            _logger.DebugException(e, "Failed to detect exchange.");
            result.ErrorDetails = new ServerError(e);
        }

        return result;
    }

    /// <summary>
    /// Gets the database availability group server.
    /// </summary>
    /// <param name="baseCredentials">The credentials to exchange.</param>
    /// <param name="extendedMetadata">Retrieved metadata.</param>
    /// <param name="domainControllerAddress">Address of the domain controller.</param>
    /// <returns>DAG metadata.</returns>
    [SuppressMessage(
        "Microsoft.Design",
        "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "I need all.")]
    public ExchangeDatabaseAvailabilityGroup GetDatabaseAvailabilityGroupInternal(BaseCredentials baseCredentials, ExchangeServer extendedMetadata, string domainControllerAddress)
    {
        string dagLink = extendedMetadata.DagLink;
        // The result is created before the try, so the method returns an object even on failure:
        // whatever was filled so far, plus ErrorDetails.
        var result = new ExchangeDatabaseAvailabilityGroup();
        try
        {
            // Binds to the same directory server that produced extendedMetadata, using the
            // Exchange credentials.
            var adsi = _activeDirectoryFactory.Create(domainControllerAddress);
            adsi.SetCredentials(baseCredentials.UserName, baseCredentials.PasswordDecrypted);

            adsi.GetObject(
                dagLink,
                properties =>
                {
                    result.ClusterType = ExchangeClusterType.DAG;
                    // Version is copied from the server found in the first lookup, not read from
                    // the DAG object.
                    result.Version = extendedMetadata.Version;
                    result.CommonName = properties.GetString("cn");
                    result.ObjectGuid = properties.GetGuid("objectGUID");
                    result.DistinguishedName = properties.GetString("distinguishedName");
                    result.FileShareWitness = properties.GetString("msExchFileShareWitness");
                    result.FileShareWitnessDirectory = properties.GetString("msExchFileShareWitnessDirectory");
                    result.DisplayName = properties.GetString("msExchMDBAvailabilityGroupName");

                    // Without the backlink attribute, the DAG is returned with its own fields and
                    // no member servers.
                    if (!properties.Contains("msExchMDBAvailabilityGroupBL"))
                    {
                        return;
                    }

                    // Each backlink value is a DN that is read as a server object.
                    // GetExchangeServer(QueryResult) throws for an unknown serial number, and if
                    // that exception reaches the catch below, only the members read so far remain.
                    foreach (var item in properties["msExchMDBAvailabilityGroupBL"])
                    {
                        adsi.GetObject(
                            item.ToInvariantString(),
                            exchangeProps =>
                            {
                                var exchangeServer = GetExchangeServer(exchangeProps);
                                // Mail stores are searched with the member's own cn, and IsOwner
                                // compares against the member's DN. Unlike the single-server
                                // lookup, members are neither probed for permissions nor filtered
                                // by version.
                                exchangeServer.MailStores = GetMailStores(adsi, exchangeServer.DistinguishedName, exchangeServer.CommonName);
                                result.ExchangeServers.Add(exchangeServer);
                            });
                    }
                });
        }
        catch (Exception e)
        {
            _logger.DebugException(e, "Failed to get exchange cluster metadata from active directory.");
            result.ErrorDetails = new ServerError(e);
        }

        return result;
    }

    /// <summary>
    /// Merges the exchange server metadata from exchange server with the locally detected metadata.
    /// </summary>
    /// <param name="metadata">Locally detected metadata.</param>
    /// <param name="exchangeServer">Exchange metadata retrieved.</param>
    private static void MergeExchangeServerMetadata(ExchangeMetadata metadata, ExchangeServer exchangeServer)
    {
        // Platform and IsServiceRunning come from the locally detected object, which must be
        // non-null. Every other local value, including InstallPath and InstallVolume, is dropped
        // when the directory object replaces it.
        exchangeServer.Platform = metadata.ExchangeServer.Platform;
        exchangeServer.IsServiceRunning = metadata.ExchangeServer.IsServiceRunning;
        metadata.ExchangeServer = exchangeServer;
    }

    /// <summary>
    /// Get the computer name.
    /// </summary>
    /// <param name="host">The IP address or name of the server hosting Exchange.</param>
    /// <param name="guestAddresses">The IP address of list.</param>
    /// <param name="credentials">The Windows credentials.</param>
    /// <param name="wmiWrapper">The WMI client for remote WMI commands.</param>
    /// <returns>The machine name.</returns>
    private string GetMachineName(string host, IEnumerable<string> guestAddresses, BaseCredentials credentials, IWmiWrapper wmiWrapper)
    {
        // If the cluster service is present, the failover cluster is the first source, and the
        // node whose addresses share any value with guestAddresses gives the name. Without a
        // matching node, the host's resolved name and then the WMI DNS host name are tried.
        ServiceInfo serviceInfo = wmiWrapper.GetServiceInfo("ClusSvc");

        string machineName;
        if (serviceInfo != null)
        {
            IWindowsFailoverClusterHelper windowsFailoverClusterHelper = _windowsFailoverClusterHelperFactory.Create(host, credentials.UserName, credentials.PasswordDecrypted, true);
            // The first matching node wins; addresses are compared as plain strings.
            var node = windowsFailoverClusterHelper.GetNodes().FirstOrDefault(x => x.Addresses.Intersect(guestAddresses).Any());
            if (node != null)
            {
                string fqdn = node.FQDN;
                // Only the first DNS label is kept, e.g. "node1.corp.example" gives "node1", and
                // this short name is what the LDAP filters compare against cn.
                return fqdn.Contains('.') ?
                    fqdn.Substring(0, fqdn.IndexOf('.')) :
                    fqdn;
            }
        }

        machineName = NetworkHelper.GetHostName(host);
        if (string.IsNullOrEmpty(machineName))
        {
            machineName = wmiWrapper.GetDnsHostName();
        }

        // If both sources are empty, an InvalidOperationException is thrown with the host in its
        // message; the public GetExchangeMetadata catches it into ErrorDetails.
        if (string.IsNullOrEmpty(machineName))
        {
            throw new InvalidOperationException(
                SafeFormatter.Format(
                    MetadataLocalization.Culture,
                    MetadataLocalization.ErrorMachineAddressNotResolved,
                    host));
        }

        // A name with no dot is returned unchanged.
        return machineName.Contains('.') ?
            machineName.Substring(0, machineName.IndexOf('.')) :
            machineName;
    }

    /// <summary>
    /// Get the exchange instance metadata.
    /// </summary>
    /// <param name="domainControllerAddress">The address of domain controller.</param>
    /// <param name="virtualMachineHost">The host of virtual machine.</param>
    /// <param name="exchangeCredentials">Exchange credentials.</param>
    ///<returns>Exchange server metadata.</returns>   
    /// <exception cref="UnknownExchangeVersionException">Version of exchange server is not known.</exception>
    private ExchangeServer GetExchangeServer(string domainControllerAddress, string virtualMachineHost, BaseCredentials exchangeCredentials)
    {
        // Stays null unless the search callback runs and keeps a server.
        ExchangeServer exchangeServer = null;
        // Example: a virtualMachineHost of "EX01" gives
        // (&(objectCategory=msExchExchangeServer)(cn=EX01)).
        string ldapFilter = string.Format(
                                CultureInfo.InvariantCulture,
                                ActiveDirectoryExchangeServerQuery,
                                virtualMachineHost);

        // A new directory wrapper is bound to the given address on each attempt, so the fallback
        // in GetExchangeMetadata does not reuse the failed binding.
        var adsi = _activeDirectoryFactory.Create(domainControllerAddress);
        adsi.SetCredentials(exchangeCredentials.UserName, exchangeCredentials.PasswordDecrypted);
        adsi.FindObjects(
            ldapFilter,
            searchResult =>
            {
                exchangeServer = GetExchangeServer(searchResult);

                // The permission probe runs before any mail-store search. A ServerError here
                // returns the server with MetadataError set, no mail stores and no version
                // filtering.
                exchangeServer.MetadataError = TryReadExchangeDatabaseConfiguration(adsi, exchangeServer);
                if (exchangeServer.MetadataError != null)
                {
                    return;
                }

                if (exchangeServer.Version == ExchangeServerVersion.E2K10 ||
                    exchangeServer.Version == ExchangeServerVersion.E2K13 ||
                    exchangeServer.Version == ExchangeServerVersion.E2K16 ||
                    exchangeServer.Version == ExchangeServerVersion.Office365)
                {
                    // Mail stores are searched by virtualMachineHost, the same short name used to
                    // find this server.
                    exchangeServer.MailStores = GetMailStores(adsi, exchangeServer.DistinguishedName, virtualMachineHost);
                }
                else
                {
                    // Servers older than the supported versions are dropped, and the method then
                    // returns null.
                    exchangeServer = null;
                }
            });

        // When no directory object matches, or the last match is unsupported, the result is
        // null. With several matches, the last one read wins.
        return exchangeServer;
    }

    /// <summary>
    /// Tries to read exchange database configuration ans if incorrect credentials passed returns ServerError.
    /// </summary>
    /// <param name="adsi">Active Directory wrapper.</param>
    /// <param name="exchangeServer">Exchange server representation.</param>
    /// <returns>Null or ServerError in case of invalid credentials</returns>
    /// <exception cref="DirectoryServicesCOMException">Thrown in case of unexpected directory problem.</exception>
    private static ServerError TryReadExchangeDatabaseConfiguration(IActiveDirectory adsi, ExchangeServer exchangeServer)
    {
        try
        {
            // The returned parent DN is discarded; the call is made only to see whether it throws.
            adsi.GetParentDistinguishedName(exchangeServer.DistinguishedName);
        }
        catch (DirectoryServicesCOMException e)
        {
            // Extended error 8333 becomes a ServerError wrapping UnauthorizedAccessException, with
            // the server's DisplayName in the message. Any other directory COM error is rethrown
            // with its stack, and other exception types pass through.
            if (e.ExtendedError == 8333)
            {
                return new ServerError(new UnauthorizedAccessException(
                    SafeFormatter.Format(
                        MetadataLocalization.Culture,
                        MetadataLocalization.UnableToGetMetadataAboutMailbox,
                        exchangeServer.DisplayName)));
            }

            throw;
        }

        return null;
    }

    /// <summary>
    /// Validates user credentials.
    /// </summary>
    /// <param name="credentials">Windows credentials.</param>
    /// <returns><c>null</c> if the credentials are valid. Otherwise the error.</returns>
    [SuppressMessage(
        "Microsoft.Design",
        "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "I need all.")]
    private ServerError ValidateCredentials(BaseCredentials credentials)
    {
        // Null means the credentials passed. A rejected pair gives an ArgumentException error, and
        // any exception from the factory or from the check is also caught into the error.
        ServerError serverError = null;
        try
        {
            // Created without a directory address, unlike the lookups, which bind to the host or
            // to the domain controller.
            var adsi = _activeDirectoryFactory.Create();
            if (!adsi.ValidateCredentials(
                credentials.UserName,
                credentials.PasswordDecrypted))
            {
                string message = MetadataLocalization.InvalidUserNameOrPassword;
                serverError = new ServerError(new ArgumentException(message));
            }
        }
        catch (Exception e)
        {
            _logger.DebugException(e, "Failed to validate exchange credentials.");
            serverError = new ServerError(e);
        }

        return serverError;
    }

    /// <summary>
    /// Gets the Exchange Server version.
    /// </summary>
    /// <param name="version">Version number.</param>
    /// <returns>Product version.</returns>
    private static ExchangeServerVersion GetVersion(int version)
    {
        // The version number is used as the enum value directly, so this mapping depends on the
        // enum values matching it. Any undefined number gives Unknown.
        if (Enum.IsDefined(typeof(ExchangeServerVersion), version))
        {
            return (ExchangeServerVersion)version;
        }

        return ExchangeServerVersion.Unknown;
    }

    /// <summary>
    /// Runs the synchronous GetExchangeMetadata inside a task started with Task.Factory.StartNew;
    /// IgnoreExceptions is applied to the resulting task.
    /// </summary>
    public Task<ExchangeMetadata> GetExchangeMetadataAsync(string host, IEnumerable<string> guestAddresses, MetadataCredentials metadataCredentials)
    {
        return Task<ExchangeMetadata>.Factory
                       .StartNew(() => GetExchangeMetadata(host, guestAddresses, metadataCredentials))
                       .IgnoreExceptions();
    }

    /// <summary>
    /// A lighter check than GetExchangeMetadata: WMI detection plus a credential test, with no
    /// machine-name resolution and no directory lookup of the server.
    /// </summary>
    public ExchangeMetadata GetExchangeSummaryMetadata(string host, MetadataCredentials metadataCredentials)
    {
        BaseCredentials exchangeCredentials = SelectCredentials(metadataCredentials);

        if (exchangeCredentials == null)
        {
            var missingResult = new ExchangeMetadata();
            string errorMessage = MetadataLocalization.MissingCredentialsForExchangeServer;
            missingResult.ErrorDetails = new ServerError(new ArgumentException(errorMessage));
            return missingResult;
        }

        // Uses a different WMI factory overload than the full path, still with DefaultCredentials.
        IWmiWrapper wmiWrapper = _wmiWrapperFactory.Create(host, metadataCredentials.DefaultCredentials.UserName, metadataCredentials.DefaultCredentials.PasswordDecrypted, true);
        ExchangeMetadata result = DetectExchange(wmiWrapper);

        if (result.IsExchangeInstalled)
        {
            // Runs only for a detected, supported version and replaces any ErrorDetails from
            // detection, so valid credentials leave ErrorDetails null.
            result.ErrorDetails = ValidateCredentials(exchangeCredentials);
        }

        return result;
    }

    /// <summary>
    /// Wraps GetExchangeSummaryMetadata in a task the same way GetExchangeMetadataAsync wraps the
    /// full method.
    /// </summary>
    public Task<ExchangeMetadata> GetExchangeSummaryMetadataAsync(string host, MetadataCredentials metadataCredentials)
    {
        return Task<ExchangeMetadata>.Factory
                      .StartNew(() => GetExchangeSummaryMetadata(host, metadataCredentials))
                      .IgnoreExceptions();
    }
}
}
