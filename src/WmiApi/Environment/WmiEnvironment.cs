/*
 * Gathers facts about a Windows host (OS, memory, cores, disks, volumes, installed products,
 * drivers, Storage Spaces objects and boot configuration) and runs a few actions on it (shutdown,
 * shadow storage, file copy), all through one IWmi client. Most public methods build a WQL string
 * with string.Format, escape caller-supplied text with EscapeWqlString, and run it through
 * IWmi.ExecuteQuery. A private Fill* mapper then turns each returned ManagementBaseObject into a
 * contract type. Registry reads call StdRegProv methods and read out values back from the argument
 * array passed to Invoke. Storage Spaces data comes in two steps: the Get*Collection methods load
 * pools, nodes and virtual disks, and the Retrieve*Dependencies methods link those loaded objects
 * by ObjectId strings extracted with the same regular expressions. The only mutable instance state
 * is _systemRoot and _systemDrive, which GetValue refreshes before it expands environment values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

using Alphaleonis.Win32.Filesystem;

using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata;

using DriveType = Replay.Common.Contracts.Win32Api.NativeTypes.DriveType;
using FileSystemType = Replay.Common.Contracts.WmiApi.Environment.FileSystemType;

namespace Replay.Common.Implementation.WmiApi.Environment
{
    /// <summary>
    /// Provides various methods to access WMI data
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Class retrieves various WMI classes")]
    public class WmiEnvironment : IWmiEnvironment
    {
        /// <summary>
        /// Win32Shutdown return code that Shutdown accepts as a sent command, alongside 0.
        /// </summary>
        private const uint Win32Shutdown_ErrorIoPending = 997;
        /// <summary>
        /// Name of the capture group that every *IdChecker pattern defines; RegexExtract reads the
        /// match through it.
        /// </summary>
        private const string IdGroupName = "id";
        private const string ReturnValuePropertyName = "ReturnValue";
        /// <summary>
        /// Finds the first %name% token in an environment value and captures the name in the group
        /// "variable" for ExpandValue. Only the first match is used, so "%TEMP%;%SystemRoot%" is
        /// matched on TEMP.
        /// </summary>
        private static readonly Regex SystemVariableChecker = new Regex(@"\%(?<variable>[1-90A-z_\-]+)\%", RegexOptions.Compiled);
        /// <summary>
        /// The four class-specific patterns strip a WMI reference such as
        /// MSFT_StorageNode.ObjectId="..." down to its quoted key. The greedy .* runs up to the
        /// last double quote in the string.
        /// </summary>
        private static readonly Regex StorageNodeIdChecker = new Regex(@"MSFT_StorageNode.ObjectId=""(?<id>.*)""", RegexOptions.Compiled);
        private static readonly Regex StoragePoolIdChecker = new Regex(@"MSFT_StoragePool.ObjectId=""(?<id>.*)""", RegexOptions.Compiled);
        private static readonly Regex VirtualDiskIdChecker = new Regex(@"MSFT_VirtualDisk.ObjectId=""(?<id>.*)""", RegexOptions.Compiled);
        private static readonly Regex DiskIdChecker = new Regex(@"MSFT_Disk.ObjectId=""(?<id>.*)""", RegexOptions.Compiled);
        /// <summary>
        /// Generic pattern applied after a class-specific one and to plain ObjectId property
        /// values. Ids taken from association rows and ids taken from the objects themselves
        /// therefore end up in the same form and can be compared with ==.
        /// </summary>
        private static readonly Regex ObjectIdChecker = new Regex(@".ObjectId=""(?<id>.*)""", RegexOptions.Compiled);
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// All queries and method calls go to the host behind this client. HostName is used here
        /// only in log and error messages.
        /// </summary>
        private readonly IWmi _wmi;
        /// <summary>
        /// Set by UpdateSystemParameters and read by ExpandValue; both fields stay null until
        /// GetValue has run once.
        /// </summary>
        private string _systemRoot;
        private string _systemDrive;

        /// <summary>
        /// Initializes an instance of <see cref="WmiEnvironment"/>
        /// </summary>
        /// <param name="wmi">The wmi client</param>
        public WmiEnvironment(IWmi wmi)
        {
            // The client must be non-null, since every member calls through it.
            _wmi = wmi;
        }

        /// <summary>
        /// Gets the operating system information
        /// </summary>
        /// <returns>Os info</returns>
        public OSVersionInfoWmi GetOSInfo()
        {
            // Reads all properties because FillOSInfo maps several of them. If the host returns
            // more than one row only the first is kept, and null comes back when there is none.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_OperatingSystem");
            return _wmi.ExecuteQuery(query, FillOSInfo, true).FirstOrDefault();
        }

        /// <summary>
        /// Gets the amount of ram in bytes
        /// </summary>
        public ulong GetAmountOfRam()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1}", "Capacity", "Win32_PhysicalMemory");
            var results = _wmi.ExecuteQuery(query);

            // Sums Capacity over every memory module row. For example, two modules of 8589934592
            // bytes each give 17179869184; with no rows the total stays 0.
            ulong totalAmountOfRam = 0;

            foreach(var result in results)
                totalAmountOfRam += result.GetSafeValueOrDefault<ulong>("Capacity");

            return totalAmountOfRam;
        }

        /// <summary>
        /// Gets the amount of processor cores
        /// </summary>
        public uint GetAmountOfProcessorCores()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1}", "NumberOfCores", "Win32_Processor");
            var results = _wmi.ExecuteQuery(query);

            // Adds NumberOfCores across every processor row, so two sockets with 8 cores each
            // report 16; with no rows the result is 0.
            uint numberOfCores = 0;

            foreach(var result in results)
                numberOfCores += result.GetSafeValueOrDefault<uint>("NumberOfCores");

            return numberOfCores;
        }

        /// <summary>
        /// Gets the disk ids
        /// </summary>
        /// <returns>The list of disk ids</returns>
        public IEnumerable<string> GetDiskDriveIds()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_DiskDrive");
            // DeviceID is read with GetPropertyValue and ToString, so every row is expected to
            // carry it.
            return _wmi.ExecuteQuery(query, value => value.GetPropertyValue("DeviceID").ToString());
        }

        /// <summary>
        /// Gets the environment value by name.
        /// </summary>
        /// <param name="environmentName">Name of the environment.</param>
        /// <returns>The value of environment variable if it exists; otherwise <c>null</c></returns>
        public string GetValue(string environmentName)
        {
            // The name sits inside a double-quoted WQL literal; EscapeWqlString handles this by
            // escaping backslashes and double quotes. SystemVariable = TRUE limits the match to
            // system-wide variables and leaves out per-user ones.
            var query = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM {0} WHERE {1} = ""{2}"" AND {3} = TRUE", "Win32_Environment", "Name", EscapeWqlString(environmentName), "SystemVariable");

            // ExpandValue reads _systemRoot and _systemDrive, so they are refreshed from
            // Win32_OperatingSystem before the query results are expanded.
            UpdateSystemParameters();
            // Each row's VariableValue is expanded, and the first value that is not null, empty or
            // whitespace is returned; with no such row the result is null.
            return _wmi.ExecuteQuery(query, value => ExpandValue((string)value["VariableValue"])).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        }

        /// <summary>
        /// Shutdows current system
        /// </summary>
        public void Shutdown(ShutdownOption shutdownOption)
        {
            _logger.Debug("Shutdown for machine '{0}' was called with parameter '{1}'", _wmi.HostName, shutdownOption);

            // Win32Shutdown is invoked on the Win32_OperatingSystem class instance created by the
            // client. Its parameter object comes from the method signature and is filled in before
            // the call.
            var objectClass = _wmi.CreateManagementClassInstance("Win32_OperatingSystem");
            var methodParams = _wmi.GetMethodParameters(objectClass, "Win32Shutdown");

            // Flags carries the numeric value of the ShutdownOption member, and Reserved is passed
            // as 0.
            _wmi.FillInvocationParameters(methodParams, new Dictionary<string, object> { { "Flags", (int)shutdownOption }, { "Reserved", 0 } });

            var result = _wmi.InvokeObject(objectClass, "Win32Shutdown", methodParams);

            // The return value is unboxed straight to uint, so it must come back as an unsigned
            // 32-bit value.
            var returnValue = (uint)result["returnValue"];

            // Both 0 and Win32Shutdown_ErrorIoPending count as a sent command. Any other code is
            // logged and raised as a localized WmiException that names the host.
            if(returnValue != 0 && returnValue != Win32Shutdown_ErrorIoPending)
            {
                _logger.Debug("Shutdown process for machine '{0}' is failed with result '{1}'.", _wmi.HostName, returnValue);
                throw new WmiException(SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.WmiShutdownFailed, _wmi.HostName));
            }
            else
                _logger.Debug("Shutdown command was sent successfully.");
        }

        /// <summary>
        /// Determines whether a disk exists or not
        /// </summary>
        /// <param name="diskName">Name of the disk.</param>
        /// <returns>true if <paramref name="diskName"/> exists else false</returns>
        public bool IsDiskExists(string diskName)
        {
            // Matches Win32_LogicalDisk by Name, so diskName is expected in that form, e.g. "C:".
            // The result is true as soon as one row exists.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE NAME = '{1}'", "Win32_LogicalDisk", EscapeWqlString(diskName));
            return _wmi.IsAnyObject(query, true);
        }

        /// <summary>
        /// Gets the free space of the disk
        /// </summary>
        /// <param name="diskName">Name of the disk.</param>
        /// <returns>Amount of free space in bytes</returns>
        /// <exception cref="WmiException">If volume is not found</exception>
        public ulong GetDiskFreeSpace(string diskName)
        {
            // Only FreeSpace is selected. SingleOrDefault throws if more than one disk has this
            // name and yields null if none does.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1} WHERE NAME = '{2}'", "FreeSpace", "Win32_LogicalDisk", EscapeWqlString(diskName));
            var manObj = _wmi.ExecuteQuery(query).SingleOrDefault();

            // A missing disk is reported as a localized WmiException, not as a zero size.
            if(manObj == null)
                throw new WmiException(SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.VolumeNotFound, diskName));

            try
            {
                // The boxed value is unboxed directly to ulong, and the finally block disposes the
                // object whether or not this cast succeeds.
                return (ulong)manObj.Properties["FreeSpace"].Value;
            }
            finally
            {
                manObj.Dispose();
            }
        }

        /// <summary>
        /// Gets the volume information
        /// </summary>
        /// <returns>The full information about the volume</returns>
        public IEnumerable<MinimalVolumeInfoWindows> GetVolumeInfos()
        {
            // Only the five properties that FillVolumeInfo reads are requested.
            var properties = new[] { "Capacity", "DriveType", "FreeSpace", "Name", "FileSystem" };
            // Placeholder {1} comes first in the pattern, which gives "SELECT
            // Capacity,DriveType,FreeSpace,Name,FileSystem FROM Win32_Volume".
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT {1} FROM {0}", "Win32_Volume", string.Join(",", properties));

            return _wmi.ExecuteQuery(query, FillVolumeInfo);
        }

        /// <summary>
        /// Gets the logical disk information
        /// </summary>
        /// <param name="diskName">The name of the disk which logical disk information should be extracted</param>
        /// <returns>The logical disk information</returns>
        public LogicalDiskInfo GetLogicalDiskInfo(string diskName)
        {
            // A trailing backslash is trimmed so that "C:\" matches the DeviceID "C:". Only the
            // first matching row is mapped, and null is returned when none matches.
            var query = String.Format(CultureInfo.InvariantCulture, @"SELECT * FROM {0} WHERE {1} = '{2}'", "Win32_LogicalDisk", "DeviceID", EscapeWqlString(diskName.TrimEnd('\\')));
            return _wmi.ExecuteQuery(query, FillLogicalDiskInfo).FirstOrDefault();
        }

        /// <summary>
        /// Gets the deduplicated volumes.
        /// </summary>
        public IEnumerable<string> GetDeduplicatedVolumes()
        {
            // Only volumes whose Enabled flag is TRUE are returned, each as its VolumeId string.
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1} = TRUE", "MSFT_DedupVolume", "Enabled");
            return _wmi.ExecuteQuery(query, value => value.GetSafeValueOrDefault<string>("VolumeId"), false);
        }

        /// <summary>
        /// Gets the current deduplication jobs.
        /// </summary>
        public IEnumerable<DeduplicationJobInfo> GetCurrentDeduplicationJobs()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_DedupJob");
            // Every current MSFT_DedupJob row is mapped by FillDeduplicationJobInfo, which
            // converts StartTime from the WMI date-time string.
            return _wmi.ExecuteQuery(query, FillDeduplicationJobInfo);
        }

        /// <summary>
        /// Determines whether group exist
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public bool IsGroupExist(string groupName)
        {
            // True when at least one Win32_Group row has exactly this Name.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE NAME = '{1}'", "Win32_Group", EscapeWqlString(groupName));
            return _wmi.IsAnyObject(query, true);
        }

        /// <summary>
        /// Determines whether optional feature is enabled or not
        /// </summary>
        /// <param name="featureName">The feature name</param>
        /// <returns>True if feature is installed else false</returns>
        public bool IsOptionalFeatureEnabled(string featureName)
        {
            // InstallState is compared with the numeric value of InstallState.Enabled, written as
            // a quoted literal. A ManagementException from the query is rethrown as a WmiException
            // that keeps the original as its inner exception.
            try
            {
                var query = string.Format(CultureInfo.InvariantCulture,
                                           "SELECT * " +
                                           "FROM {0} " +
                                           "WHERE {1} = '{2}' " +
                                           "AND {3} = '{4}'",
                                           "Win32_OptionalFeature",
                                           "Name", EscapeWqlString(featureName),
                                           "InstallState", (uint)InstallState.Enabled);

                return _wmi.IsAnyObject(query, true);
            }
            catch (ManagementException ex)
            {
                throw new WmiException(WmiApiLocalization.MachineDoesNotSupportFeatures, ex);
            }
        }

        /// <summary>
        /// Reports whether a Win32_ServerFeature row with the given ID exists. IsClassExist is
        /// checked first, so a host without that class returns false instead of failing. A
        /// ManagementException during the query itself becomes a WmiException.
        /// </summary>
        public bool IsRoleInstalled(uint roleId)
        {
            if (IsClassExist("Win32_ServerFeature"))
            {
                try
                {
                    var query = string.Format(CultureInfo.InvariantCulture,
                                             "SELECT * " +
                                             "FROM {0} " +
                                             "WHERE {1} = '{2}'",
                                             "Win32_ServerFeature", "ID", roleId.ToString());

                    return _wmi.IsAnyObject(query, true);
                }
                catch (ManagementException ex)
                {
                    throw new WmiException(WmiApiLocalization.MachineIsNotServer,ex);
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether product exist or not
        /// </summary>
        /// <param name="productId"></param>
        /// <returns>True if product is installed else false</returns>
        public bool IsProductExist(string productId)
        {
            // The doubled braces in '{{{2}}}' render as literal braces, so id ABC becomes
            // IdentifyingNumber = '{ABC}'; callers pass ids without braces.
            var query = string.Format(CultureInfo.InvariantCulture,
	                                   "SELECT * " +
	                                   "FROM {0} " +
                                       "WHERE {1} = '{{{2}}}'",
                                       "Win32_Product",
	                                   "IdentifyingNumber",
	                                   EscapeWqlString(productId));

            return _wmi.IsAnyObject(query, true);
        }

        /// <summary>
        /// Gets the virtual machine type
        /// </summary>
        /// <returns></returns>
        public VirtualMachineType GetVirtualMachineType()
        {
            var query = string.Format(CultureInfo.InvariantCulture,
	                                   "SELECT * "+
	                                   "FROM {0}",
                                       "Win32_ComputerSystem");

            // Only Manufacturer and Model are mapped, and the first Win32_ComputerSystem row
            // decides the result.
            var result = _wmi.ExecuteQuery(query, FillComputerSystemInfo).FirstOrDefault();

            // Checks run in this order and the first hit wins. A missing row or Model, or the
            // Model "System Product Name", means physical. Then come VMware by substring, Hyper-V,
            // VirtualBox, Xen by the substring "HVM dom", Nutanix by Manufacturer plus Model, and
            // Amazon EC2 by Manufacturer alone.
            if (result == null || result.Model == null || string.Equals(result.Model, "System Product Name", StringComparison.OrdinalIgnoreCase))
                return VirtualMachineType.Physical;

            // string.Contains is ordinal and case-sensitive, so a Model such as "VMware7,1"
            // matches while "vmware" would not.
            if (result.Model.Contains("VMware"))
                return VirtualMachineType.VMWare;

            if (string.Equals(result.Model, "Virtual Machine", StringComparison.OrdinalIgnoreCase))
                return VirtualMachineType.HyperV;

            if (string.Equals(result.Model, "VirtualBox", StringComparison.OrdinalIgnoreCase))
                return VirtualMachineType.VirtualBox;

            if (result.Model.Contains("HVM dom"))
                return VirtualMachineType.Xen;

            // Nutanix needs both fields; Manufacturer "Nutanix" with any other Model falls through
            // to the later checks.
            if (string.Equals(result.Manufacturer, "Nutanix", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(result.Model, "AHV", StringComparison.OrdinalIgnoreCase))
            {
                return VirtualMachineType.Nutanix;
            }

            // Amazon EC2 is tested after every Model-based rule, so a host whose Model matched an
            // earlier rule gets that earlier type.
            if (string.Equals(result.Manufacturer, "Amazon EC2", StringComparison.OrdinalIgnoreCase))
                return VirtualMachineType.AmazonEc2;

            // Any combination not recognized above is treated as physical.
            return VirtualMachineType.Physical;
        }

        /// <summary>
        /// Gets the product information from msi database
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public ProductInfo GetProductInfoFromMsi(string productId)
        {
            // Delegates to the multi-id query and keeps the first mapped product, or null when
            // none matches.
            return GetProductInfoFromMsi(new[] { productId }).FirstOrDefault();
        }

        /// <summary>
        /// Gets the product information by product id from Windows registry
        /// </summary>
        /// <param name="productId">The product id</param>
        /// <returns>Contracts.WmiApi.Environment.ProductInfo</returns>
        public ProductInfo GetProductInfoFromRegistry(string productId)
        {
            // Uses the default findFirst = true, so the search stops after the first id that is
            // found.
            var productInfo = GetProductInfoListFromRegistry(new[] {productId});

            if(productInfo.Any())
                return productInfo.FirstOrDefault();
            else
                return null;
        }

        /// <summary>
        /// Gets the product information by product name from Windows registry
        /// </summary>
        /// <param name="productName">The product name</param>
        /// <returns>Contracts.WmiApi.Environment.ProductInfo</returns>
        public ProductInfo GetProductInfoByNameFromRegistry(string productName)
        {
            _logger.Debug("Getting '{0}' product information for machine '{1}'", productName, _wmi.HostName);

            // The native Uninstall key is searched before the Wow6432Node one, so a name present
            // in both is reported from the native key.
            string[] uninstallRootKeys = new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" };
            foreach (var rootKey in uninstallRootKeys)
            {
                string[] subKeysResult = null;
                // Slot 2 is the out parameter of EnumKey. After Invoke the subkey names are read
                // back from that array slot, not from the local variable.
                var subKeysParams = new object[] { RegistryDefKey.RootKeyLocalMachine, rootKey, subKeysResult };
                // A non-zero return skips that root instead of throwing.
                var result = (uint)_wmi.Invoke("StdRegProv", "EnumKey", subKeysParams);

                if (result == 0)
                {
                    var subKeys = subKeysParams[2] as string[];

                    if(subKeys != null)
                    {
                        foreach (var subKey in subKeys)
                        {
                            // rootKey ends with a backslash, so each subkey name is appended as
                            // one path level below it.
                            var keyPath = Path.Combine(rootKey, subKey);

                            var keyName = GetStringRegistryValue(keyPath, "DisplayName");

                            // DisplayName must equal the whole product name, ignoring case;
                            // entries without a DisplayName are skipped.
                            if (string.IsNullOrEmpty(keyName) || string.Equals(keyName, productName, StringComparison.OrdinalIgnoreCase) == false)
                                continue;

                            _logger.Debug("'{0}' is installed on {1} and has ID {2}", productName, _wmi.HostName, subKey);
                            // The first match wins. new Version throws if DisplayVersion is
                            // missing or not in major.minor[.build[.revision]] form. The subkey
                            // name, with braces trimmed, becomes IdentifyingNumber.
                            return new ProductInfo
                                       {
                                           Name = keyName,
                                           Version = new Version(GetStringRegistryValue(keyPath, "DisplayVersion")),
                                           IdentifyingNumber = subKey.Trim('{', '}'),
                                           InstallLocation = GetStringRegistryValue(keyPath, "InstallLocation"),
                                       };
                        }
                    }
                }
            }

            _logger.Debug("Could not detect '{0}' installation on '{1}'", productName, _wmi.HostName);
            // Null means no DisplayName matched under either root.
            return null;
        }

        /// <summary>
        /// Gets a list of products via productIds from Windows registry
        /// </summary>
        /// <param name="productIds">List of Product ids</param>
        /// <param name="findFirst">Specify if you want some queries to be minimized and return all product info after first product is detected, otherwise set "false"</param>
        /// <returns>Contracts.WmiApi.Environment.ProductInfo</returns>
        public IEnumerable<ProductInfo> GetProductInfoListFromRegistry(IEnumerable<string> productIds, bool findFirst = true)
        {
            _logger.Debug("Getting list of products for machine '{0}'.", _wmi.HostName);

            var productInfoList = new List<ProductInfo>();
            string[] uninstallRootKeys = new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" };
            foreach (var rootKey in uninstallRootKeys)
            {
                // productIds is enumerated once per root key, so the sequence must be readable
                // twice.
                foreach (var productId in productIds)
                {
                    string[] namesResult = null;
                    byte[] types = null;
                    // Ids are wrapped in braces to form the subkey name, so id ABC is looked up as
                    // ...\Uninstall\{ABC}.
                    var keyPath = rootKey + @"{" + productId + @"}";
                    // Slots 2 and 3 are EnumValues' out parameters for value names and value
                    // types; only the names are read back.
                    var valuesResult = new object[] { RegistryDefKey.RootKeyLocalMachine, keyPath, namesResult, types };
                    var result = (uint)_wmi.Invoke("StdRegProv", "EnumValues", valuesResult);

                    if (result == 0)
                    {
                        var values = valuesResult[2] as string[];

                        // A key counts only if it has both DisplayName and DisplayVersion values,
                        // because both are read unconditionally below.
                        if (values == null || !values.Contains("DisplayName") || !values.Contains("DisplayVersion"))
                            continue;

                        // IdentifyingNumber keeps the id as passed in, without braces.
                        var productInfo = new ProductInfo
                                              {
                                                  Name = GetStringRegistryValue(keyPath, "DisplayName"),
                                                  Version = new Version(GetStringRegistryValue(keyPath, "DisplayVersion")),
                                                  IdentifyingNumber = productId,
                                             };

                        productInfoList.Add(productInfo);

                        // With findFirst, the inner loop stops at the first product found, and the
                        // check after it skips the second root. Without it, every id is tried
                        // under both roots, so a product registered in both views is listed twice.
                        if(findFirst)
                            break;
                    }

                }

                if (productInfoList.Any() & findFirst)
                    break;
            }
            _logger.Debug("Finished getting list of products for machine finished '{0}'.", productInfoList.Count);

            return productInfoList;
        }

        /// <summary>
        /// Gets the product information by IdentifyingNumber
        /// </summary>
        /// <param name="productIds"></param>
        /// <returns></returns>
        public IEnumerable<ProductInfo> GetProductInfoFromMsi(IEnumerable<string> productIds)
        {
            // Builds one equality test per id and joins them with OR. For example, ids A and B
            // give IdentifyingNumber = '{A}' OR IdentifyingNumber = '{B}', since the doubled
            // braces render as literal ones.
            var JoinedIds = string.Join(" OR ",
                                         productIds.Select(id => string.Format(CultureInfo.InvariantCulture,
                                                                               "{0} = '{{{1}}}'",
                                                                               "IdentifyingNumber", EscapeWqlString(id))));

            var query = string.Format(CultureInfo.InvariantCulture,
                                       "SELECT * " +
                                       "FROM {0} " +
                                       "WHERE {1}",
                                       "Win32_Product",
                                       JoinedIds);

            // FillProductInfo trims braces from IdentifyingNumber, so results carry ids in the
            // same form callers pass in.
            return _wmi.ExecuteQuery(query, FillProductInfo);
        }

        /// <summary>
        /// Gets the product information by product name
        /// </summary>
        /// <param name="productName">The product name</param>
        /// <returns>WmiApi.Environment.ProductInfo</returns>
        public ProductInfo GetProductInfoByName(string productName)
        {
            // Unlike the id lookups, the name is compared without added braces. Only the first
            // matching product is returned, or null.
            var JoinedIds = string.Format(CultureInfo.InvariantCulture, "{0} = '{1}'", "Name", EscapeWqlString(productName));

            var query = string.Format(CultureInfo.InvariantCulture,
                                       "SELECT * " +
                                       "FROM {0} " +
                                       "WHERE {1}",
                                       "Win32_Product",
                                       JoinedIds);

            return _wmi.ExecuteQuery(query, FillProductInfo).FirstOrDefault();
        }

        /// <summary>
        /// Retrieves a system information
        /// </summary>
        /// <returns>List of device information structures</returns>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "What a stupid assed rule!")]
        public Collection<DeviceInformationDictionary> RetrieveSystemInformation()
        {
            // Entries are added in a fixed order: display, CD-ROM, disks, logical drives, SCSI,
            // IDE and network. A category with no devices adds a null entry, because
            // QueryDeviceInformation returns null then.
            var list = new List<DeviceInformationDictionary>();

            list.Add(FindDisplayController());
            list.Add(FindCDRomDrive());
            list.Add(FindDisks());
            list.Add(FindDrives());
            list.Add(FindScsiController());
            list.Add(FindIdeController());
            list.Add(FindNetworkAdapter());

            return new Collection<DeviceInformationDictionary>(list);
        }

        /// <summary>
        /// Gets the installed drivers
        /// </summary>
        /// <returns></returns>
        public IEnumerable<SystemDriverInfo> GetInstalledDrivers()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_SystemDriver");
            // StartMode and ErrorControl go through Enum.Parse, which throws on a null or unknown
            // name, and that exception reaches the caller. State and ServiceType go through
            // EnumExtension.GetEnumName instead.
            return _wmi.ExecuteQuery(query, driver => new SystemDriverInfo
                                                        {
                                                            Name = driver.GetSafeValueOrDefault<string>("Name"), 
                                                            PathName = driver.GetSafeValueOrDefault<string>("PathName"),
                                                            Description = driver.GetSafeValueOrDefault<string>("Description"),
                                                            DisplayName = driver.GetSafeValueOrDefault<string>("DisplayName"),
                                                            Started = driver.GetSafeValueOrDefault<bool>("Started"),
                                                            StartName = driver.GetSafeValueOrDefault<string>("StartName"),
                                                            State = EnumExtension.GetEnumName<State>(typeof(State), driver.GetSafeValueOrDefault<string>("State")),
                                                            StartMode = (StartMode)Enum.Parse(typeof(StartMode), driver.GetSafeValueOrDefault<string>("StartMode")),
                                                            AcceptPause = driver.GetSafeValueOrDefault<bool>("AcceptPause"),
                                                            AcceptStop = driver.GetSafeValueOrDefault<bool>("AcceptStop"),
                                                            ErrorControl = (ErrorControl)Enum.Parse(typeof(ErrorControl), driver.GetSafeValueOrDefault<string>("ErrorControl")),
                                                            ExitCode = driver.GetSafeValueOrDefault<uint>("ExitCode"),
                                                            ServiceType = EnumExtension.GetEnumName<ServiceType>(typeof(ServiceType), driver.GetSafeValueOrDefault<string>("ServiceType"))
                                                        }, true);
        }

        /// <summary>
        /// Determines whether the driver is installed or not
        /// </summary>
        /// <param name="name">The driver name</param>
        /// <returns><c>True</c> if <paramref name="name"/> is installed, otherwise <c>False</c></returns>
        public bool IsDriverInstalled(string name)
        {
            // Any row with this Name counts as installed, whatever its state.
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE NAME = '{1}'", "Win32_SystemDriver", EscapeWqlString(name));
            var drivers = _wmi.ExecuteQuery(query);

            return drivers.Any();
        }

        /// <summary>
        /// Finds the scsi controllers.
        /// </summary>
        /// <returns>WMI hash</returns>
        public DeviceInformationDictionary FindScsiController()
        {
            // Each Find* method passes a WMI class and display names to QueryDeviceInformation.
            // The two-argument form used here leaves the child name null.
            return QueryDeviceInformation("Win32_SCSIController", "SCSI");
        }

        /// <summary>
        /// Finds the network adapters.
        /// </summary>
        /// <returns>WMI hash</returns>
        public DeviceInformationDictionary FindNetworkAdapter()
        {
            return QueryDeviceInformation("Win32_NetworkAdapter", "Network", "Adapter");
        }

        /// <summary>
        /// Finds the display adapters.
        /// </summary>
        /// <returns>WMI hash</returns>
        public DeviceInformationDictionary FindDisplayController()
        {
            return QueryDeviceInformation("Win32_VideoController", "Display", "Controller");
        }

        /// <summary>
        /// Finds the CD-ROM drive.
        /// </summary>
        /// <returns>WMI hash</returns>
        public DeviceInformationDictionary FindCDRomDrive()
        {
            return QueryDeviceInformation("Win32_CDROMDrive", "CD-ROM", "Device");
        }

        /// <summary>
        /// Finds the drives.
        /// </summary>
        /// <returns>WMI hash</returns>
        public DeviceInformationDictionary FindDrives()
        {
            // These are logical drives, read from Win32_LogicalDisk, while FindDisks reads
            // physical ones.
            return QueryDeviceInformation("Win32_LogicalDisk", "Drives", "Drive");
        }

        /// <summary>
        /// Finds the disks.
        /// </summary>
        /// <returns>WMI hash</returns>
        public DeviceInformationDictionary FindDisks()
        {
            // Physical disks are grouped under the names "Disks" and "Disk".
            return QueryDeviceInformation("Win32_DiskDrive", "Disks", "Disk");
        }

        /// <summary>
        /// Finds the IDE controller.
        /// </summary>
        /// <returns>WMI hash</returns>
        public DeviceInformationDictionary FindIdeController()
        {
            return QueryDeviceInformation("Win32_IDEController", "IDE");
        }

        /// <summary>
        /// Gets volume quotas information
        /// </summary>
        public IEnumerable<QuotaSetting> GetVolumesQuota()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_QuotaSetting");
            return _wmi.ExecuteQuery(query, FillQuotaSettingsInfo);
        }

        /// <summary>
        /// Gets the storage pool
        /// </summary>
        public StoragePoolCollection GetStoragePoolCollection()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_StoragePool");
            // The collections hold only mapped objects; the Retrieve*Dependencies methods add the
            // links between them later.
            return new StoragePoolCollection(_wmi.ExecuteQuery(query, FillStoragePoolInfo));
        }

        /// <summary>
        /// Gets the storage node
        /// </summary>
        public StorageNodeCollection GetStorageNodeCollection()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_StorageNode");
            return new StorageNodeCollection(_wmi.ExecuteQuery(query, FillStorageNodeInfo));
        }

        /// <summary>
        /// Gets the virtual disk
        /// </summary>
        public VirtualDiskCollection GetVirtualDiskCollection()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_VirtualDisk");
            // Each virtual disk is mapped and then given its disk numbers. UpdateVirtualDiskInfo
            // needs the ObjectId that FillVirtualDiskInfo sets, and it runs two more queries for
            // every virtual disk.
            return new VirtualDiskCollection(_wmi.ExecuteQuery(query, item =>
                                                                         {
                                                                             var result = FillVirtualDiskInfo(item);
                                                                             UpdateVirtualDiskInfo(result);
                                                                             return result;
                                                                         }));
        }

        /// <summary>
        /// Retrieve relationships between pools and nodes
        /// </summary>
        public void RetrieveStoragePoolNodeDependencies(StoragePoolCollection pools, StorageNodeCollection nodes)
        {
            // Expects pools and nodes already loaded by GetStoragePoolCollection and
            // GetStorageNodeCollection; this method only links existing objects and creates none.
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_StorageNodeToStoragePool");
            foreach (var item in _wmi.ExecuteQuery(query))
            {
                try
                {
                    // Each association property holds a reference such as
                    // MSFT_StorageNode.ObjectId="...". The class-specific pattern strips that
                    // prefix, ObjectIdChecker strips any inner .ObjectId="..." wrapper, and the
                    // result is compared with the ObjectId that FillStorageObject stored.
                    var nodeId = RegexExtract(ObjectIdChecker, RegexExtract(StorageNodeIdChecker, item.GetSafeValueOrDefault<string>("StorageNode"), IdGroupName), IdGroupName);
                    var poolId = RegexExtract(ObjectIdChecker, RegexExtract(StoragePoolIdChecker, item.GetSafeValueOrDefault<string>("StoragePool"), IdGroupName), IdGroupName);

                    // Rows where either id comes out empty are ignored.
                    if(!string.IsNullOrEmpty(poolId) && !string.IsNullOrEmpty(nodeId))
                    {
                        var node = nodes.FirstOrDefault(x => x.ObjectId == nodeId);
                        var pool = pools.FirstOrDefault(x => x.ObjectId == poolId);

                        // Only a node found in the collection receives the pool, added as
                        // FirstOrDefault returned it.
                        if (node != null)
                            node.Pools.Add(pool);
                    }
                }
                finally
                {
                    // Each association row is disposed even when extraction throws.
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Retrieve relationships between pools and virtual disks
        /// </summary>
        public void RetrieveStoragePoolVirtualDiskDependencies(StoragePoolCollection pools, VirtualDiskCollection disks)
        {
            // Follows the same pattern as the node links, but the pool is the owner and receives
            // the virtual disk in its VirtualDisks.
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_StoragePoolToVirtualDisk");
            foreach (var item in _wmi.ExecuteQuery(query))
            {
                try
                {
                    var diskId = RegexExtract(ObjectIdChecker, RegexExtract(VirtualDiskIdChecker, item.GetSafeValueOrDefault<string>("VirtualDisk"), IdGroupName), IdGroupName);
                    var poolId = RegexExtract(ObjectIdChecker, RegexExtract(StoragePoolIdChecker, item.GetSafeValueOrDefault<string>("StoragePool"), IdGroupName), IdGroupName);

                    if(!string.IsNullOrEmpty(poolId) && !string.IsNullOrEmpty(poolId))
                    {
                        var disk = disks.FirstOrDefault(x => x.ObjectId == diskId);
                        var pool = pools.FirstOrDefault(x => x.ObjectId == poolId);

                        // Only a pool present in the collection receives the disk.
                        if (pool != null)
                            pool.VirtualDisks.Add(disk);
                    }
                }
                finally
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds a shadow storage
        /// </summary>
        /// <param name="diffVolume">The diff volume</param>
        /// <param name="volume">The volume</param>
        /// <param name="maxSpace">The maximum space</param>
        public void AddShadowStorage(String diffVolume, String volume, ulong maxSpace = UInt64.MaxValue)
        {
            // Create is called on the Win32_ShadowStorage class with named parameters. MaxSpace is
            // UInt64.MaxValue when the caller gives none.
            var createRes = (uint)_wmi.Invoke("Win32_ShadowStorage", "Create",
                                              new Dictionary<string, object>
                                              {
                                                  {"DiffVolume", diffVolume},
                                                  {"MaxSpace", maxSpace},
                                                  {"Volume", volume},
                                              });

            _logger.Debug("Shadow storage for '{0}' on '{1}' with max space of '{2}' was created with result of {3}", diffVolume, volume, maxSpace, createRes);

            // 0 is the only success code. Codes 1 to 11 map to fixed messages and anything else to
            // "Unknown result code", each thrown with the code attached.
            switch(createRes)
            {
                case 0:
                    break;
                case 1:
                    throw new WmiException("Access denied.", createRes);
                case 2:
                    throw new WmiException("Invalid argument.", createRes);
                case 3:
                    throw new WmiException("Specified volume not found.", createRes);
                case 4:
                    throw new WmiException("Specified volume not supported.", createRes);
                case 5:
                    throw new WmiException("Shadow copy storage area already exists.", createRes);
                case 6:
                    throw new WmiException("Maximum number of shadow storage areas reached.", createRes);
                case 7:
                    throw new WmiException("Shadow copy provider veto of the operation.", createRes);
                case 8:
                    throw new WmiException("Shadow copy provider not registered.", createRes);
                case 9:
                    throw new WmiException("Shadow copy provider failure.", createRes);
                case 10:
                    throw new WmiException("Unknown error.", createRes);
                case 11:
                    throw new WmiException("Insufficient storage.", createRes);
                default:
                    throw new WmiException("Unknown result code.", createRes);
            }
        }

        /// <summary>
        /// Deletes shadow storage from volume
        /// </summary>
        /// <param name="diffVolume">The diff volume</param>
        /// <param name="volume">The volume</param>
        public void DeleteShadowStorage(String diffVolume, String volume)
        {
            // Each backslash becomes four: one doubling for the device id quoted inside the
            // Win32_Volume reference, another for the WQL string around that reference. So C:\ is
            // written as C:\\\\.
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM Win32_ShadowStorage WHERE DiffVolume=\"Win32_Volume.DeviceID=\\\"{0}\\\"\" AND Volume=\"Win32_Volume.DeviceID=\\\"{1}\\\"\"",
                                                diffVolume.Replace(@"\", @"\\\\"), volume.Replace(@"\", @"\\\\"));
            var manObj = _wmi.ExecuteQuery(query);

            // Every matching storage area is deleted. The cast to ManagementObject gives access to
            // Delete, and each item is disposed even if Delete throws.
            foreach (ManagementObject item in manObj)
            {
                try
                {
                    item.Delete();
                    _logger.Debug("Shadow storage '{0}' was deleted", item);
                }
                finally
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads boot configuration data in two independent parts. An exception in either part is
        /// only traced, so the result may lack RecoveryVolumeMetadata, MemoryDiagnosticMetadata or
        /// both, but it is never null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch them on this step")]
        public BcdMetadata GetBcdMetadata()
        {
            BcdMetadata bcdMetadata = new BcdMetadata();

            try
            {
                const uint bootLoaderType = 0x10200003;
                RecoveryVolumeMetadata recoveryVolumeMetadata = new RecoveryVolumeMetadata();

                // Every store object of type bootLoaderType is checked. Each one that has element
                // type 0x14000008 supplies RecoveryGuid, so when several have it the last one
                // wins.
                var bootObjects = GetStoreObjects(bootLoaderType);
                foreach(var bootObject in bootObjects)
                {
                    var types = GetStoreObjectTypes(bootObject);

                    if(types.Any(field => field == 0x14000008))
                        recoveryVolumeMetadata.RecoveryGuid = GetStoreObjectRecoveryField(bootObject);
                }

                // Takes the first object of type 0x30000000. An empty result makes the index
                // throw, which the catch below traces, and RecoveryVolumeMetadata is left unset.
                recoveryVolumeMetadata.DeviceOptionsGuid = GetStoreObjects(0x30000000)[0];

                // The paths are read only after both GUIDs are known. If no boot object had
                // element 0x14000008, RecoveryGuid keeps whatever value a new
                // RecoveryVolumeMetadata starts with.
                recoveryVolumeMetadata.RecoveryPath = GetStoreObjectDeviceField(recoveryVolumeMetadata.RecoveryGuid);
                recoveryVolumeMetadata.DeviceDiskPath = GetStoreObjectDevicePathField(recoveryVolumeMetadata.DeviceOptionsGuid);

                // The metadata is attached only after every step above succeeded, so a partly
                // filled object is never stored.
                bcdMetadata.RecoveryVolumeMetadata = recoveryVolumeMetadata;
            }
            catch(Exception ex)
            {
                _logger.Trace("Caught exception during obtaining volume recovery loading metadata: {0}", ex.Message);
            }

            try
            {
                MemoryDiagnosticMetadata memoryDiagnosticMetadata = new MemoryDiagnosticMetadata();

                // Reads element 0x11000001 from the store object with this fixed id.
                memoryDiagnosticMetadata.DeviceDiskPath = GetStoreObjectDeviceField("{b2721d73-1db4-4c62-bf78-c548a880142d}");

                bcdMetadata.MemoryDiagnosticMetadata = memoryDiagnosticMetadata;

            }
            catch (Exception ex)
            {
                _logger.Trace("Caught exception during obtaining volume memory diagnostic metadata: {0}", ex.Message);
            }

           
            return bcdMetadata;
        }

        #region Installed software

        /// <summary>
        /// Gets the installed .Net Framework versions
        /// </summary>
        public IList<FrameworkName> GetInstalledNetFrameworks()
        {
            var frameworks = new List<FrameworkName>();

            // GetIntRegistryValue returns null for a missing key or value, and the lifted
            // comparison null == 1 is false, so absent versions are skipped.
            uint? tryResult = GetIntRegistryValue(@"Software\Microsoft\NET Framework Setup\NDP\v2.0.50727", "Install");

            if (tryResult == 1)
            {
                var versionString = GetStringRegistryValue(@"Software\Microsoft\NET Framework Setup\NDP\v2.0.50727", "Version");
                frameworks.Add(new FrameworkName("Microsoft .Net Framework", new Version(versionString)));
            }

            tryResult = GetIntRegistryValue(@"Software\Microsoft\NET Framework Setup\NDP\v4\Client", "Install");

            if (tryResult == 1)
            {
                var versionString = GetStringRegistryValue(@"Software\Microsoft\NET Framework Setup\NDP\v4\Client", "Version");
                frameworks.Add(new FrameworkName("Microsoft .Net Framework", new Version(versionString), "Client"));
            }

            tryResult = GetIntRegistryValue(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Install");

            if (tryResult == 1)
            {
                var versionString = GetStringRegistryValue(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Version");
                // Release becomes the fourth version component. For example, Version 4.7.1 with
                // Release 1234 yields 4.7.1.1234, and a missing Release gives revision 0.
                var releaseId = GetIntRegistryValue(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
                // Version.Parse throws if the Version value is missing or malformed, and that ends
                // the whole method.
                var trueVersion = Version.Parse(versionString);
                frameworks.Add(new FrameworkName("Microsoft .Net Framework", new Version(trueVersion.Major, trueVersion.Minor, trueVersion.Build, releaseId.HasValue ? (int)releaseId.Value : 0), "Full"));
            }

            return frameworks;
        }

        /// <summary>
        /// Gets the installed PowerShell versions
        /// </summary>
        public IList<Version> GetInstalledPowerShellVersions()
        {
            var versions = new List<Version>();

            // Only the engine keys 1 and 3 are checked, each read from its PowerShellEngine subkey
            // when its Install value is 1.
            uint? tryResult = GetIntRegistryValue(@"SOFTWARE\Microsoft\PowerShell\1", "Install");

            if (tryResult == 1)
            {
                string versionString = GetStringRegistryValue(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine",
                                                              "PowerShellVersion");
                versions.Add(new Version(versionString));
            }

            tryResult = GetIntRegistryValue(@"SOFTWARE\Microsoft\PowerShell\3", "Install");

            if (tryResult == 1)
            {
                string versionString = GetStringRegistryValue(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine",
                                                              "PowerShellVersion");
                versions.Add(new Version(versionString));
            }

            return versions;
        }

        /// <summary>
        /// Gets the total physical memory available to user in bytes
        /// </summary>
        public ulong GetTotalPhysicalMemoryAvailableToUserInBytes()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_ComputerSystem");
            // TotalPhysicalMemory of the first Win32_ComputerSystem row, or 0 when no row is
            // returned.
            return _wmi.ExecuteQuery(query, RetrieveTotalPhysicalMemory).FirstOrDefault();
        }

        #endregion

        /// <summary>
        /// Gets the SCSI storage controllers
        /// </summary>
        public IEnumerable<Contracts.Metadata.Storage.StorageController> GetScsiStorageControllers()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_SCSIController");
            // SCSI controllers are labeled "SCSI" and include DriverName. IDE controllers, below,
            // are labeled "IDE" and leave DriverName unset.
            return _wmi.ExecuteQuery(query, FillStorageController);
        }

        /// <summary>
        /// Gets the IDE storage controllers
        /// </summary>
        public IEnumerable<Contracts.Metadata.Storage.StorageController> GetIdeStorageControllers()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_IDEController");
            return _wmi.ExecuteQuery(query, FillIdeController);
        }

        /// <summary>
        /// Gets a list of the names and paths of page files
        /// </summary>
        public IEnumerable<string> GetPageFileNames()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1}", "Name", "Win32_PageFileUsage");
            // Only the Name of each Win32_PageFileUsage row is returned.
            return _wmi.ExecuteQuery(query, item => item.GetSafeValueOrDefault<string>("Name"));
        }

        /// <summary>
        /// Gets string registry value
        /// </summary>
        /// <param name="path"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public string GetStringRegistryValue(string path, string valueName)
        {
            _logger.Trace("Getting string value by path '{0}' with value name '{1}' for machine '{2}'.", path, valueName, _wmi.HostName);

            string valueResult = null;
            // StdRegProv.GetStringValue takes hive, subkey, value name and an out string in slot
            // 3, which is read back from the array after Invoke. The hive is
            // RegistryDefKey.RootKeyLocalMachine.
            var valueParams = new object[] { RegistryDefKey.RootKeyLocalMachine, path, valueName, valueResult };
            var result = (uint)_wmi.Invoke("StdRegProv", "GetStringValue", valueParams);

            valueResult = valueParams[3] as string;
            _logger.Trace("Getting string value by path '{0}' with value name '{1}' for machine '{2}' finished with result '{3}'.", path, valueName, _wmi.HostName, result);

            // Any non-zero return gives null, even if slot 3 holds something.
            return result == 0 ? valueResult : null;
        }

        /// <summary>
        /// Gets int registry value
        /// </summary>
        /// <param name="path"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public UInt32? GetIntRegistryValue(string path, string valueName)
        {
            _logger.Trace("Getting string value by path '{0}' with value name '{1}' for machine '{2}'.", path, valueName, _wmi.HostName);

            int valueResult = 0;
            // The int 0 in slot 3 is a placeholder for GetDWORDValue's out parameter.
            var valueParams = new object[] { RegistryDefKey.RootKeyLocalMachine, path, valueName, valueResult };
            var result = (uint)_wmi.Invoke("StdRegProv", "GetDWORDValue", valueParams);
            var readValue = (UInt32?)null;
            if (result == 0)
            {
                // as UInt32? yields null for anything that is not a boxed uint, including the int
                // placeholder if Invoke did not replace it.
                readValue = valueParams[3] as UInt32?;
            }
            _logger.Trace("Getting string value by path '{0}' with value name '{1}' for machine '{2}' finished with result '{3}'.", path, valueName, _wmi.HostName, result);

            return readValue;
        }

        /// <summary>
        /// Copies a file on the target host with CIM_DataFile.Copy and returns the source's
        /// FileSize in bytes, or 0 when no CIM_DataFile has that Name. The source path is escaped
        /// for the WQL literal, so C:\a.txt becomes 'C:\\a.txt'. targetPath is passed as a method
        /// argument unchanged.
        /// </summary>
        public ulong CopyFile(String sourcePath, String targetPath)
        {
            var fileQuery = String.Format(CultureInfo.InvariantCulture, "select * from CIM_DataFile where Name='{0}'", EscapeWqlString(sourcePath));
            var fileManObj = _wmi.ExecuteQuery(fileQuery, true).FirstOrDefault();

            if (fileManObj != null)
            {
                // Declared outside try so the finally block can dispose it. The null-conditional
                // covers GetMethodParameters throwing before assignment.
                var methodParams = default(ManagementBaseObject);

                try
                {
                    methodParams = _wmi.GetMethodParameters(fileManObj, "Copy");
                    _wmi.FillInvocationParameters(methodParams, new Dictionary<string, object> { { "FileName", targetPath } });

                    _wmi.InvokeObject(fileManObj, "Copy", methodParams);

                    // FileSize is read from the source object fetched before the copy.
                    return (ulong)fileManObj.Properties["FileSize"].Value;
                }
                finally
                {
                    methodParams?.Dispose();

                    fileManObj.Dispose();
                }
            }
            return 0;
        }

        /// <summary>
        /// Looks up an MSFT_SmbShare by Name and maps only AvailabilityType and Path; returns null
        /// when no share matches.
        /// </summary>
        public SharedFolderWmiInfo GetShareFolderInfo(string name)
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE NAME = '{1}'", "MSFT_SmbShare", EscapeWqlString(name));
            return _wmi.ExecuteQuery(query, FillShareFolderInfo).FirstOrDefault();
        }

        /// <summary>
        /// Gets BIOS serial number.
        /// </summary>
        /// <returns></returns>
        public string GetBiosSerialNumber()
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_Bios");
            // Single throws unless exactly one Win32_Bios row is returned.
            return _wmi.ExecuteQuery(query, value => value.GetSafeValueOrDefault<string>("SerialNumber")).Single();
        }

        /// <summary>
        /// Gets computer DNS host name.
        /// </summary>
        /// <returns></returns>
        public string GetDnsHostName()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1}", "DNSHostName", "Win32_ComputerSystem");
            // Single throws unless exactly one row comes back.
            return _wmi.ExecuteQuery(query, value => value.GetSafeValueOrDefault<string>("DNSHostName")).Single();
        }

        #region Private methods

        /// <summary>
        /// Overload for classes whose entries need no child name.
        /// </summary>
        private DeviceInformationDictionary QueryDeviceInformation(string wmiDeviceConstant, string name)
        {
            return QueryDeviceInformation(wmiDeviceConstant, name, null);
        }

        private DeviceInformationDictionary QueryDeviceInformation(string wmiDeviceConstant, string name, string childName)
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", wmiDeviceConstant);

            DeviceInformationDictionary device = null;
            // Each row becomes a dictionary of all its properties.
            var devices = _wmi.ExecuteQuery(query, PopulateDeviceInformation);
            // More than one device is wrapped in a new group that carries both names and holds all
            // of them. Exactly one device is returned itself, renamed to name, and none gives
            // null.
            if (devices.Count() > 1)
                device = new DeviceInformationDictionary(name, childName, devices);
            else
            {
                device = devices.FirstOrDefault();
                if (device != null)
                    device.Name = name;
            }

            return device;
        }

        private static DeviceInformationDictionary PopulateDeviceInformation(ManagementBaseObject info)
        {
            if (info == null)
                return null;
            var devInfo = new DeviceInformationDictionary();
            // Copies every property under its WMI name, including properties whose value is null.
            foreach (PropertyData property in info.Properties)
                devInfo.Add(property.Name, property.Value);
            return devInfo;
        }

        private static DeduplicationJobInfo FillDeduplicationJobInfo(ManagementBaseObject item)
        {
            if (item == null)
                return null;
            // StartTime is converted from the WMI DMTF date-time string by
            // ManagementDateTimeConverter, and the Type property is stored as JobType.
            return new DeduplicationJobInfo
                       {
                           Volume = item.GetSafeValueOrDefault<string>("Volume"),
                           StartTime = ManagementDateTimeConverter.ToDateTime(item.GetSafeValueOrDefault<string>("StartTime")),
                           Full = item.GetSafeValueOrDefault<bool>("Full"),
                           VolumeId = item.GetSafeValueOrDefault<string>("VolumeId"),
                           Memory = item.GetSafeValueOrDefault<uint>("Memory"),
                           Id = item.GetSafeValueOrDefault<string>("Id"),
                           JobType = item.GetSafeValueOrDefault<uint>("Type"),
                           Priority = item.GetSafeValueOrDefault<uint>("Priority"),
                           ProcessId = item.GetSafeValueOrDefault<uint>("ProcessId"),
                           Progress = item.GetSafeValueOrDefault<uint>("Progress"),
                           ReadOnly = item.GetSafeValueOrDefault<bool>("ReadOnly"),
                           ScheduleType = item.GetSafeValueOrDefault<uint>("ScheduleType"),
                           State = item.GetSafeValueOrDefault<uint>("State"),
                           StopWhenSystemBusy = item.GetSafeValueOrDefault<bool>("StopWhenSystemBusy"),
                       };
        }

        private static OSVersionInfoWmi FillOSInfo(ManagementBaseObject item)
        {
            if (item == null)
                return null;
            // Only Caption, Version, ServicePackMajorVersion and ProductType are mapped, wrapped
            // in OSVersionInfoWmi.
            return new OSVersionInfoWmi(new OSInfo
                                        {
                                            Caption = item.GetSafeValueOrDefault<string>("Caption"),
                                            Version = item.GetSafeValueOrDefault<string>("Version"),
                                            ServicePackMajor = item.GetSafeValueOrDefault<ushort>("ServicePackMajorVersion"),
                                            ProductType = item.GetSafeValueOrDefault<uint>("ProductType")
                                        });
        }

        private static ComputerSystemInfo FillComputerSystemInfo(ManagementBaseObject item)
        {
            // Maps only Manufacturer and Model, the two fields GetVirtualMachineType tests.
            if (item == null)
                return null;

            return new ComputerSystemInfo
                       {
                           Manufacturer = item.GetSafeValueOrDefault<string>("Manufacturer"),
                           Model = item.GetSafeValueOrDefault<string>("Model")
                       };
        }

        private static ProductInfo FillProductInfo(ManagementBaseObject item)
        {
            if (item == null)
                return null;
            // Braces are trimmed from IdentifyingNumber to match the brace-free ids callers pass.
            // new Version throws when Version is null or malformed.
            return new ProductInfo
                       {
                           Caption = item.GetSafeValueOrDefault<string>("Caption"),
                           Description = item.GetSafeValueOrDefault<string>("Description"),
                           IdentifyingNumber = item.GetSafeValueOrDefault<string>("IdentifyingNumber").Trim('{', '}'),
                           InstallLocation = item.GetSafeValueOrDefault<string>("InstallLocation"),
                           InstallSource = item.GetSafeValueOrDefault<string>("InstallSource"),
                           Name = item.GetSafeValueOrDefault<string>("Name"),
                           PackageName = item.GetSafeValueOrDefault<string>("PackageName"),
                           Vendor = item.GetSafeValueOrDefault<string>("Vendor"),
                           Version = new Version(item.GetSafeValueOrDefault<string>("Version")),
                           LocalPackage =  item.GetSafeValueOrDefault<string>("LocalPackage"),
                       };
        }

        /// <summary>
        /// Loads WindowsDirectory and SystemDrive into the two fields that ExpandValue substitutes.
        /// </summary>
        private void UpdateSystemParameters()
        {
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "Win32_OperatingSystem");
            // Every row overwrites both fields, so with several rows the last one wins. The fields
            // are shared instance state, rewritten on each GetValue call.
            _wmi.ExecuteQuery(query, os =>
                                      {
                                          _systemRoot = os.GetSafeValueOrDefault<string>("WindowsDirectory");
                                          _systemDrive = os.GetSafeValueOrDefault<string>("SystemDrive");
                                      });
        }

        private void UpdateVirtualDiskInfo(VirtualDisk result)
        {
            var query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_Disk");
            // Maps each physical disk's extracted ObjectId to its Number. ToDictionary throws if
            // two disks yield the same id.
            var disks = _wmi.ExecuteQuery(query, item => new Tuple<string, uint>(RegexExtract(ObjectIdChecker, item.GetSafeValueOrDefault<string>("ObjectId"), IdGroupName), item.GetSafeValueOrDefault<uint>("Number"))).ToDictionary(x => x.Item1, x => x.Item2);

            query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", "MSFT_VirtualDiskToDisk");
            // Scans every virtual-disk-to-disk association and keeps the rows whose virtual disk
            // id equals result.ObjectId.
            foreach (var item in _wmi.ExecuteQuery(query))
            {
                try
                {
                    var diskId = RegexExtract(ObjectIdChecker, RegexExtract(VirtualDiskIdChecker, item.GetSafeValueOrDefault<string>("VirtualDisk"), IdGroupName), IdGroupName);
                    var dId = RegexExtract(ObjectIdChecker, RegexExtract(DiskIdChecker, item.GetSafeValueOrDefault<string>("Disk"), IdGroupName), IdGroupName);

                    // Rows with an empty id, or with a disk missing from the map, are skipped, so
                    // DiskNumbers lists only disks known to MSFT_Disk.
                    if(!string.IsNullOrEmpty(dId) && !string.IsNullOrEmpty(diskId) && diskId == result.ObjectId)
                    {
                        uint number;
                        if (disks.TryGetValue(dId, out number))
                            result.DiskNumbers.Add(number);
                    }
                }
                finally
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Handles at most one variable name. The first %name% token is found, and if the name is
        /// SystemRoot or SystemDrive in any case, every occurrence of that exact token is replaced.
        /// For example, "%SystemRoot%\System32" with _systemRoot "C:\Windows" gives
        /// "C:\Windows\System32". "%TEMP%;%SystemRoot%" is returned unchanged because TEMP is
        /// matched first.
        /// </summary>
        private string ExpandValue(string environmentValue)
        {
            if(string.IsNullOrEmpty(environmentValue) == false)
            {
                var match = SystemVariableChecker.Match(environmentValue ?? String.Empty);
                if(match.Success)
                {
                    var variable = match.Groups["variable"].Value;
                    switch(variable.ToUpper(CultureInfo.InvariantCulture))
                    {
                        case "SYSTEMROOT":
                            // The token is rebuilt from the captured name, so it keeps its
                            // original casing. A null _systemRoot would remove the token, since
                            // string.Replace treats a null replacement as empty.
                            return environmentValue.Replace(string.Format(CultureInfo.InvariantCulture, "%{0}%", variable), _systemRoot);
                        case "SYSTEMDRIVE":
                            return environmentValue.Replace(string.Format(CultureInfo.InvariantCulture, "%{0}%", variable), _systemDrive);
                        default:
                            break;
                    }
                }
            }
            // Null, empty and unmatched values come back as given.
            return environmentValue;
        }

        private static LogicalDiskInfo FillLogicalDiskInfo(ManagementBaseObject item)
        {
            if(item == null)
                return null;
            // DriveType and MediaType are integer properties, mapped onto the enums by
            // GetEnumSafeValueOrDefaultForInteger.
            return new LogicalDiskInfo
                       {
                           FileSystem = item.GetSafeValueOrDefault<string>("FileSystem"),
                           DriveType = item.GetEnumSafeValueOrDefaultForInteger<DriveType>("DriveType"),
                           MediaType = item.GetEnumSafeValueOrDefaultForInteger<MediaType>("MediaType"),
                       };
        }

        private static MinimalVolumeInfoWindows FillVolumeInfo(ManagementBaseObject item)
        {
            if(item == null)
                return null;
            // FileSystem is parsed into FileSystemType ignoring case; a null or unrecognized
            // string becomes FileSystemType.Unknown.
            return new MinimalVolumeInfoWindows
                       {
                           Capacity = item.GetSafeValueOrDefault<ulong>("Capacity"),
                           DriveType = item.GetEnumSafeValueOrDefaultForInteger<DriveType>("DriveType"),
                           FreeSpace = item.GetSafeValueOrDefault<ulong>("FreeSpace"),
                           Name = item.GetSafeValueOrDefault<string>("Name"),
                           FileSystem = Enum.TryParse(item.GetSafeValueOrDefault<string>("FileSystem"), true, out FileSystemType outVal) ? outVal : FileSystemType.Unknown,
                       };
        }

        /// <summary>
        /// Shared by pools, nodes and virtual disks, so all three store ObjectId in the same
        /// extracted form that the dependency methods compare against.
        /// </summary>
        private static void FillStorageObject(StorageObject @object, ManagementBaseObject item)
        {
            @object.ObjectId = RegexExtract(ObjectIdChecker, item.GetSafeValueOrDefault<string>("ObjectId"), IdGroupName);
            @object.UniqueId = item.GetSafeValueOrDefault<string>("UniqueId");
        }

        private static QuotaSetting FillQuotaSettingsInfo(ManagementBaseObject item)
        {
            // Limits are read as long, and State goes through the integer enum mapper.
            return new QuotaSetting
            {
                Caption = item.GetSafeValueOrDefault<string>("Caption"),
                DefaultLimit = item.GetSafeValueOrDefault<long>("DefaultLimit"),
                DefaultWarningLimit = item.GetSafeValueOrDefault<long>("DefaultWarningLimit"),
                Description = item.GetSafeValueOrDefault<string>("Description"),
                ExceededNotification = item.GetSafeValueOrDefault<bool>("ExceededNotification"),
                SettingId = item.GetSafeValueOrDefault<string>("SettingId"),
                State = item.GetEnumSafeValueOrDefaultForInteger<QuotaState>("State"),
                VolumePath = item.GetSafeValueOrDefault<string>("VolumePath"),
                WarningExceededNotification = item.GetSafeValueOrDefault<bool>("WarningExceededNotification"),
            };
        }

        private static StoragePool FillStoragePoolInfo(ManagementBaseObject item)
        {
            // Scalar enum properties use the ushort mappers; array-valued ones such as
            // SupportedProvisioningTypes and OperationalStatus use the ushort-array mapper.
            var result = new StoragePool
            {
                AllocatedSize = item.GetSafeValueOrDefault<ulong>("AllocatedSize"),
                ClearOnDeallocate = item.GetSafeValueOrDefault<bool>("ClearOnDeallocate"),
                EnclosureAwareDefault = item.GetSafeValueOrDefault<bool>("EnclosureAwareDefault"),
                FriendlyName = item.GetSafeValueOrDefault<string>("FriendlyName"),
                HealthStatus = item.GetEnumSafeValueOrDefaultForUshort<HealthStatus>("HealthStatus"),
                IsClustered = item.GetSafeValueOrDefault<bool>("IsClustered"),
                IsPowerProtected = item.GetSafeValueOrDefault<bool>("IsPowerProtected"),
                IsPrimordial = item.GetSafeValueOrDefault<bool>("IsPrimordial"),
                IsReadOnly = item.GetSafeValueOrDefault<bool>("IsReadOnly"),
                LogicalSectorSize = item.GetSafeValueOrDefault<ulong>("LogicalSectorSize"),
                Name = item.GetSafeValueOrDefault<string>("Name"),
                OtherOperationalStatusDescription = item.GetSafeValueOrDefault<string>("OtherOperationalStatusDescription"),
                OtherUsageDescription = item.GetSafeValueOrDefault<string>("OtherUsageDescription"),
                PhysicalSectorSize = item.GetSafeValueOrDefault<ulong>("PhysicalSectorSize"),
                ProvisioningTypeDefault = item.GetEnumSafeValueOrDefaultForUshort<ProvisioningTypeDefault>("ProvisioningTypeDefault"),
                ReadOnlyReason = item.GetEnumSafeValueOrDefaultForUshort<ReadOnlyReason>("ReadOnlyReason"),
                ResiliencySettingNameDefault = item.GetSafeValueOrDefault<string>("ResiliencySettingNameDefault"),
                RetireMissingPhysicalDisks = item.GetEnumSafeValueOrDefaultForUshort<RetireMissingPhysicalDisks>("RetireMissingPhysicalDisks"),
                Size = item.GetSafeValueOrDefault<ulong>("Size"),
                SupportedProvisioningTypes = item.GetEnumSafeValueOrDefaultForUshortArray<Contracts.Metadata.Storage.StorageSpaces.SupportedProvisioningTypes>("SupportedProvisioningTypes"),
                SupportsDeduplication = item.GetSafeValueOrDefault<bool>("SupportsDeduplication"),
                ThinProvisioningAlertThresholds = item.GetSafeValueOrDefault<ushort[]>("ThinProvisioningAlertThresholds"),
                Usage = item.GetEnumSafeValueOrDefaultForUshort<UsageType>("Usage"),
                OperationalStatus = item.GetEnumSafeValueOrDefaultForUshortArray<Contracts.Metadata.Storage.StorageSpaces.OperationalStatus>("OperationalStatus"),
            };

            // ObjectId and UniqueId are filled through the shared helper after the other
            // properties.
            FillStorageObject(result, item);

            return result;
        }

        private static StorageNode FillStorageNodeInfo(ManagementBaseObject item)
        {
            // Only Name, NameFormat and OperationalStatus are mapped here, plus the shared ids.
            var result = new StorageNode
            {
                Name = item.GetSafeValueOrDefault<string>("Name"),
                NameFormat = item.GetEnumSafeValueOrDefaultForUshort<NameFormat>("NameFormat"),
                OperationalStatus = item.GetEnumSafeValueOrDefaultForUshort<OperationalStatus>("OperationalStatus")
            };

            FillStorageObject(result, item);

            return result;
        }

        private static VirtualDisk FillVirtualDiskInfo(ManagementBaseObject item)
        {
            // DiskNumbers is not set here; GetVirtualDiskCollection adds them through
            // UpdateVirtualDiskInfo after this mapping.
            var result = new VirtualDisk
            {
                Access = item.GetEnumSafeValueOrDefaultForUshort<VirtualDiskAccess>("Access"),
                AllocatedSize = item.GetSafeValueOrDefault<ulong>("AllocatedSize"),
                DetachedReason = item.GetEnumSafeValueOrDefaultForUshort<DetachedReason>("DetachedReason"),
                FootprintOnPool = item.GetSafeValueOrDefault<ulong>("FootprintOnPool"),
                FriendlyName = item.GetSafeValueOrDefault<string>("FriendlyName"),
                HealthStatus = item.GetEnumSafeValueOrDefaultForUshort<HealthStatus>("HealthStatus"),
                Interleave = item.GetSafeValueOrDefault<ulong>("Interleave"),
                IsDeduplicationEnabled = item.GetSafeValueOrDefault<bool>("IsDeduplicationEnabled"),
                IsEnclosureAware = item.GetSafeValueOrDefault<bool>("IsEnclosureAware"),
                IsManualAttach = item.GetSafeValueOrDefault<bool>("IsManualAttach"),
                IsSnapshot = item.GetSafeValueOrDefault<bool>("IsSnapshot"),
                LogicalSectorSize = item.GetSafeValueOrDefault<ulong>("LogicalSectorSize"),
                Name = item.GetSafeValueOrDefault<string>("Name"),
                NameFormat = item.GetEnumSafeValueOrDefaultForUshort<VirtualDiskNameFormat>("NameFormat"),
                NumberOfAvailableCopies = item.GetSafeValueOrDefault<ushort>("NumberOfAvailableCopies"),
                NumberOfColumns = item.GetSafeValueOrDefault<ushort>("NumberOfColumns"),
                NumberOfDataCopies = item.GetSafeValueOrDefault<ushort>("NumberOfDataCopies"),
                OperationalStatus = item.GetEnumSafeValueOrDefaultForUshortArray<Contracts.Metadata.Storage.StorageSpaces.OperationalStatus>("OperationalStatus"),
                ParityLayout = item.GetEnumSafeValueOrDefaultForUshort<ParityLayout>("ParityLayout"),
                PhysicalDiskRedundancy = item.GetSafeValueOrDefault<ushort>("PhysicalDiskRedundancy"),
                PhysicalSectorSize = item.GetSafeValueOrDefault<ulong>("PhysicalSectorSize"),
                ProvisioningType = item.GetEnumSafeValueOrDefaultForUshort<ProvisioningType>("ProvisioningType"),
                RequestNoSinglePointOfFailure = item.GetSafeValueOrDefault<bool>("RequestNoSinglePointOfFailure"),
                Size = item.GetSafeValueOrDefault<ulong>("Size"),
                UniqueIdFormat = item.GetSafeValueOrDefault<ushort>("UniqueIdFormat"),
                Usage = item.GetEnumSafeValueOrDefaultForUshort<VirtualDiskUsage>("Usage"),
                WriteCacheSize = item.GetSafeValueOrDefault<ulong>("WriteCacheSize")
            };

            FillStorageObject(result, item);

            return result;
        }

        private static Contracts.Metadata.Storage.StorageController FillIdeController(ManagementBaseObject controller)
        {
            // IDE controllers get the fixed Type "IDE".
            return new Contracts.Metadata.Storage.StorageController
                {
                    Type = "IDE",
                    Description = controller.GetSafeValueOrDefault<string>("Description"),
                    Manufacturer = controller.GetSafeValueOrDefault<string>("Manufacturer"),
                    Name = controller.GetSafeValueOrDefault<string>("Name"),
                    PlugAndPlayDeviceId = controller.GetSafeValueOrDefault<string>("PNPDeviceID"),
                };
        }

        private static Contracts.Metadata.Storage.StorageController FillStorageController(ManagementBaseObject controller)
        {
            return new Contracts.Metadata.Storage.StorageController
                {
                    Type = "SCSI",
                    Description = controller.GetSafeValueOrDefault<string>("Description"),
                    DriverName = controller.GetSafeValueOrDefault<string>("DriverName"),
                    Manufacturer = controller.GetSafeValueOrDefault<string>("Manufacturer"),
                    Name = controller.GetSafeValueOrDefault<string>("Name"),
                    PlugAndPlayDeviceId = controller.GetSafeValueOrDefault<string>("PNPDeviceID")
                };
        }

        private string GetStoreObjectRecoveryField(string objectGuid)
        {
            // Element.Ids is an array and only its first id is returned. An empty array throws,
            // which GetBcdMetadata's catch absorbs.
            return ((string[])GetStoreObjectField(objectGuid, 0x14000008, "Element.Ids"))[0];
            
        }

        private string GetStoreObjectDeviceField(string objectGuid)
        {
            // Element 0x11000001, read as a device path string.
            return (string)GetStoreObjectField(objectGuid, 0x11000001, "Element.Device.Path");
        }

        private string GetStoreObjectDevicePathField(string objectGuid)
        {
            // The same path property as above, read from element 0x31000003.
            return (string)GetStoreObjectField(objectGuid, 0x31000003, "Element.Device.Path");
        }

        /// <summary>
        /// Returns the Id of every object of the given type in the BCD store that is opened with an
        /// empty FilePath.
        /// </summary>
        private List<string> GetStoreObjects(uint objectType)
        {
            ManagementObject bcdStore = null;
            ManagementBaseObject enumerateObjectsMethodParameters = null;
            ManagementBaseObject messageObject = null;
            ManagementBaseObject[] objectList = null;

            try
            {
                bcdStore = _wmi.CreateManagementClassInstance(@"root\WMI:BcdStore");
                bcdStore["FilePath"] = string.Empty;
                
                // EnumerateObjects takes the object type, and its Objects result holds an array of
                // embedded objects.
                enumerateObjectsMethodParameters = _wmi.GetMethodParameters(bcdStore, "EnumerateObjects");
                _wmi.FillInvocationParameters(enumerateObjectsMethodParameters, new Dictionary<string, object> { { "Type", objectType } });

                messageObject = _wmi.InvokeObject(bcdStore, "EnumerateObjects", enumerateObjectsMethodParameters);
                
                objectList = (ManagementBaseObject[])messageObject["Objects"];

                // ToList runs before the finally block disposes the returned objects, so every Id
                // is read while they are still live; a deferred Select would read them after
                // disposal.
                return objectList.Select(loader => (string)loader.GetPropertyValue("Id")).ToList();
            }
            finally
            {
                // Disposal runs in reverse order of creation and skips anything not yet assigned
                // when an earlier step threw.
                if (objectList != null)
                    foreach (var loader in objectList)
                        if (loader != null)
                            loader.Dispose();

                if (messageObject != null)
                    messageObject.Dispose();

                if (enumerateObjectsMethodParameters != null)
                    enumerateObjectsMethodParameters.Dispose();

                if (bcdStore != null)
                    bcdStore.Dispose();
            }
        }

        /// <summary>
        /// Lists the element types present on one BCD object; GetBcdMetadata uses them to test for
        /// element 0x14000008 before reading it.
        /// </summary>
        private IEnumerable<uint> GetStoreObjectTypes(string objectGuid)
        {
            _logger.Trace("Get the Bcd Object File Device Element with GUID: {0}", objectGuid);

            ManagementObject bcdObject = null;
            ManagementBaseObject listMessageObject = null;

            try
            {
                bcdObject = _wmi.CreateManagementClassInstance(@"root\WMI:BcdObject");
                // The object is bound to its id and to the same empty store path used when
                // enumerating the store.
                bcdObject["Id"] = objectGuid;
                bcdObject["StoreFilePath"] = string.Empty;

                // EnumerateElementTypes is invoked with null parameters because it takes no
                // inputs.
                listMessageObject = _wmi.InvokeObject(bcdObject, "EnumerateElementTypes", null);
                
                return (uint[])listMessageObject.Properties["Types"].Value;
            }
            finally
            {
                if (listMessageObject != null)
                    listMessageObject.Dispose();

                if (bcdObject != null)
                    bcdObject.Dispose();
            }
        }

        /// <summary>
        /// Opens the BCD object with this id, calls GetElement for one element type and returns the
        /// value found at propertyName in the result. Each read is a separate WMI round trip.
        /// </summary>
        private object GetStoreObjectField(string objectGuid, uint objectType, string propertyName)
        {
            _logger.Trace("Get store object field metadata with type: {0}", objectType);
            ManagementObject bcdObject = null;
            ManagementBaseObject getElementMethodParameters = null;
            ManagementBaseObject listMessageObject = null;

            try
            {
                bcdObject = _wmi.CreateManagementClassInstance(@"root\WMI:BcdObject");
                bcdObject["Id"] = objectGuid;
                bcdObject["StoreFilePath"] = string.Empty;

                getElementMethodParameters = _wmi.GetMethodParameters(bcdObject, "GetElement");
                _wmi.FillInvocationParameters(getElementMethodParameters, new Dictionary<string, object> { { "Type", objectType } });

                listMessageObject = _wmi.InvokeObject(bcdObject, "GetElement", getElementMethodParameters);
             
                return GetManagementBaseObjectField(listMessageObject, propertyName);

            }
            finally
            {
                if (listMessageObject != null)
                    listMessageObject.Dispose();

                if (getElementMethodParameters != null)
                    getElementMethodParameters.Dispose();

                if (bcdObject != null)
                    bcdObject.Dispose();
            }
        }

        /// <summary>
        /// Walks a dotted path through embedded objects, starting from a clone of the object passed
        /// in. For Element.Device.Path it steps into Element, then Device, and returns Path. Every
        /// segment but the last must hold an embedded ManagementBaseObject.
        /// </summary>
        private static object GetManagementBaseObjectField(ManagementBaseObject managementBaseObject, string propertyName)
        {
            var clonedManagementBaseObject = (ManagementBaseObject)managementBaseObject.Clone();

            var propertyNames = propertyName.Split('.');
            for(var i = 0; i < propertyNames.Length - 1; i++)
                clonedManagementBaseObject = (ManagementBaseObject)clonedManagementBaseObject.GetPropertyValue(propertyNames[i]);

            return clonedManagementBaseObject.GetPropertyValue(propertyNames.Last());
        }

        /// <summary>
        /// Returns the named group with Regex.Unescape applied when the pattern matches, so \"
        /// becomes " and \\ becomes \. Otherwise the source comes back unchanged, which lets the
        /// ObjectIdChecker pass run on values that have no wrapper. source must not be null, since
        /// Regex.Match rejects null.
        /// </summary>
        private static string RegexExtract(Regex regex, string source, string groupName)
        {
            var match = regex.Match(source);
            return match.Success ? Regex.Unescape(match.Groups[groupName].Value) : source;
        }

        private static ulong RetrieveTotalPhysicalMemory(ManagementBaseObject item)
        {
            return item.GetSafeValueOrDefault<ulong>("TotalPhysicalMemory");
        }

        /// <summary>
        /// Queries the meta_class schema view, so the result is true when the class is defined even
        /// if it has no instances. className is not escaped, and the one caller here passes a
        /// constant.
        /// </summary>
        private bool IsClassExist(string className)
        {
            string query = string.Format(CultureInfo.InvariantCulture,
                                         "SELECT * " +
                                         "FROM meta_class " +
                                         "WHERE __Class = '{0}'",
                                         className);
            return _wmi.IsAnyObject(query, true);
        }

        private static SharedFolderWmiInfo FillShareFolderInfo(ManagementBaseObject item)
        {
            // Maps the share's Path property to LocalPath.
            if (item == null)
                return null;
            return new SharedFolderWmiInfo
                       {
                           AvailabilityType = item.GetSafeValueOrDefault<uint>("AvailabilityType"),
                           LocalPath = item.GetSafeValueOrDefault<string>("Path"),
                       };
        }

        /// <summary>
        /// Escapes backslashes first, then single and double quotes, so the backslashes added for
        /// quotes are not doubled again. O'Brien becomes O\'Brien and C:\ becomes C:\\, and a null
        /// value returns null.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value?.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\"", "\\\"");
        }
        #endregion
    }
}
