/*
 * Creates or attaches VirtualBox virtual machines and wraps them in VirtualBoxVirtualMachine
 * objects. Both entry points open a client suited to the location: remote over SSH for a Linux
 * host, or impersonated on local Windows. They then confirm that VirtualBox is installed and
 * configure the machine through the client. If any step throws, the client is disposed and the
 * exception rethrown; on success the client passes to the new VirtualBoxVirtualMachine. Create
 * registers a new machine from the agent's OS metadata, Attach requires an existing powered-off
 * machine, and both finish with SetVirtualMachineParameters, which may rewrite the location's
 * Uuid.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.SSHClient;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
    public class VirtualBoxVirtualMachineFactory : IVirtualBoxVirtualMachineFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IVirtualBoxClientFactory _virtualBoxClientFactory;
        private readonly IExportConfigurationService _exportConfigurationService;

        public VirtualBoxVirtualMachineFactory(IVirtualBoxClientFactory virtualBoxClientFactory, IExportConfigurationService exportConfigurationService)
        {
            _virtualBoxClientFactory = virtualBoxClientFactory;
            _exportConfigurationService = exportConfigurationService;
        }

        #region Implementation of IVirtualMachineFactory

        /// <summary>
        /// Maps the agent's OS and architecture to a VirtualBox OS type and the BIOS setting to a
        /// firmware string. It then creates the machine under the location's name, path and Uuid
        /// before applying hardware settings.
        /// </summary>
        public IVirtualMachine Create(VirtualBoxVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata)
        {
            IVirtualBoxClient virtualBoxClient = CreateVirtualBoxClient(location);
            VirtualBoxVirtualMachine virtualMachine;
            try
            {
                if (!virtualBoxClient.IsVirtualBoxInstalled())
                {
                    throw new VirtualBoxException(VirtualBoxResources.VirtualBoxNotInstalled);
                }

                string system = GetSystemTypeString(commonAgentMetadata.OSVersion, commonAgentMetadata.OSArchitecture);
                string biosType = GetBiosTypeString(virtualMachineParameters);
                // Machines whose OS is based on CentOS 7, 8 or 9 get the Am79C970A adapter model;
                // every other OS gets Am79C973.
                NetworkAdapterType adapterType = commonAgentMetadata.OSVersion.IsCentos7Based() ||
                                                 commonAgentMetadata.OSVersion.IsCentos8Based() ||
                                                 commonAgentMetadata.OSVersion.IsCentos9Based()
                                                     ? NetworkAdapterType.AdapterAm79C970A
                                                     : NetworkAdapterType.AdapterAm79C973;

                virtualBoxClient.CreateVirtualMachine(location.Name, location.Path, system, location.Uuid);
                // The CPU count passed is processors times cores per processor. For example, 2
                // processors with 4 cores each gives 8. Both values are cast to uint before
                // multiplying.
                virtualBoxClient.ModifyVirtualMachine(location.Name, location.Uuid, biosType, (uint)virtualMachineParameters.RamMegabytes, (uint)virtualMachineParameters.ProcessorCount * (uint)virtualMachineParameters.CoresPerProcessor, virtualMachineParameters.EthernetAdapterCount, adapterType);
                // This runs after ModifyVirtualMachine and sets memory, processors (times cores),
                // adapters and firmware again.
                SetVirtualMachineParameters(virtualBoxClient, location, virtualMachineParameters);
            }
            catch
            {
                // The client has not yet been handed to a VirtualBoxVirtualMachine, so it is
                // disposed here before the exception continues to the caller.
                virtualBoxClient.Dispose();
                throw;
            }

            virtualMachine = new VirtualBoxVirtualMachine(location, virtualMachineParameters, commonAgentMetadata, virtualBoxClient, _exportConfigurationService);
            return virtualMachine;
        }

        /// <summary>
        /// Opens an existing machine instead of creating one. It fails with
        /// InvalidOperationException when no machine file is found and with
        /// VirtualMachineIsOnlineException when the machine is running.
        /// </summary>
        public IVirtualMachine Attach(VirtualBoxVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata)
        {
            IVirtualBoxClient virtualBoxClient = CreateVirtualBoxClient(location);
            try
            {
                if (!virtualBoxClient.IsVirtualBoxInstalled())
                {
                    throw new VirtualBoxException(VirtualBoxResources.VirtualBoxNotInstalled);
                }

                // Registration is checked by Uuid first. VirtualMachineExist uses the result to
                // decide whether to try the registered name, and the branch below uses it to
                // decide on deletion.
                bool virtualMachineRegistered = virtualBoxClient.VirtualMachineExists(location.Uuid);
                if (!VirtualMachineExist(virtualBoxClient, location, virtualMachineRegistered))
                {
                    _logger.Warn("Virtual Box VM {0} is not present at the path {1}", location.Name, location.Path);
                    if (virtualMachineRegistered)
                    {
                        _logger.Warn("Virtual Box VM {0} is already registered. It has to be removed and re-created", location.Name);
                        string errorMessageFormat = VirtualizationLocalization.VirtualBoxVirtualMachineIsUnreachable;
                        string errorMessage = SafeFormatter.Format(VirtualizationLocalization.Culture, errorMessageFormat, location.Name, location.Path);
                        // A machine still registered under this Uuid but with no file found is
                        // deleted by Uuid before the exception is thrown, so the registration does
                        // not outlive the failed attach.
                        virtualBoxClient.DeleteVirtualMachine(location.Uuid);
                    }

                    string message = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualBoxMachineCannotBeFoundAtPath, location.Path);
                    throw new InvalidOperationException(message);
                }

                // The power-state check comes before any setting is changed, so a running machine
                // is left untouched.
                EnsureVirtualMachineIsPoweredOff(virtualBoxClient, location);
                SetVirtualMachineParameters(virtualBoxClient, location, virtualMachineParameters);

                // On success the client is owned by the returned machine and is not disposed here.
                return new VirtualBoxVirtualMachine(location, virtualMachineParameters, commonAgentMetadata, virtualBoxClient, _exportConfigurationService);
            }
            catch
            {
                virtualBoxClient.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns true if a machine file exists at the path built from the location's name. When
        /// the Uuid is registered, it also tries the path built from the name VirtualBox reports
        /// for that Uuid, which covers a machine registered under a name other than location.Name.
        /// An InvalidOperationException from any client call is logged and yields false; other
        /// exceptions pass to the caller.
        /// </summary>
        private static bool VirtualMachineExist(IVirtualBoxClient client, VirtualBoxVirtualMachineLocation location, bool virtualMachineRegistered)
        {
            try
            {
                // Based on name if virtual machine snapshots exists
                string machinePath = client.GetFullVirtualMachinePath(location.Name, location.Path);
                bool exist = client.VirtualMachineExistsAtPath(machinePath);
                if (exist)
                {
                    return true;
                }

                // Based on Id from VBoxManage if virtual machine snapshots exists with different name
                if (virtualMachineRegistered)
                {
                    string actualVirtualMachineName = client.GetVirtualMachineNameById(location.Uuid);
                    string actualMachinePath = client.GetFullVirtualMachinePath(actualVirtualMachineName, location.Path);

                    if (client.VirtualMachineExistsAtPath(actualMachinePath))
                    {
                        return true;
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                _logger.WarnException(e, "Failed to check existence of the virtual machine {0}", location.Name);
                // usually occur in attach disk scenario. Caller should handle false correctly.
            }

            return false;
        }

        #endregion Implementation of IVirtualMachineFactory

        /// <summary>
        /// Chooses the client by the location's runtime type. A
        /// VirtualBoxRemoteLinuxVirtualMachineLocation yields an SSH-based Linux client built from
        /// its host, port, credentials and timeout. Any other location yields a local Windows
        /// client that impersonates the location's user name and password.
        /// </summary>
        private IVirtualBoxClient CreateVirtualBoxClient(VirtualBoxVirtualMachineLocation location)
        {
            IVirtualBoxClient virtualBoxClient;
            var linuxLocation = location as VirtualBoxRemoteLinuxVirtualMachineLocation;
            if (linuxLocation != null)
            {
                SshSessionParameters sshSessionParameters = new SshSessionParameters
                {
                    Host = linuxLocation.Host,
                    Port = linuxLocation.Port,
                    UserName = linuxLocation.UserName,
                    Password = linuxLocation.Password,
                    Timeout = linuxLocation.Timeout
                };

                virtualBoxClient = _virtualBoxClientFactory.CreateLinuxRemote(sshSessionParameters);
            }
            else
            {
                virtualBoxClient = _virtualBoxClientFactory.CreateImpersonatedWindowsLocal(location.UserName, location.Password);
            }

            return virtualBoxClient;
        }

        /// <summary>
        /// Maps the agent's OS family to a VirtualBox OS type name, folding every version of a
        /// family into one name; for example, Windows2008R2 becomes "Windows2008" and RedHat79
        /// becomes "RedHat". Unknown and any family without a case become "Other".
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is simple")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "system", Justification = "Will use it")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "architecture", Justification = "Will use it")]
        private static string GetSystemTypeString(OperatingSystemFamily system, ProcessorArchitecture architecture)
        {
            string systemType = "Other";
            switch (system)
            {
                case OperatingSystemFamily.Windows2000:
                    {
                        systemType = "Windows2000";
                        break;
                    }
                case OperatingSystemFamily.WindowsXP:
                    {
                        systemType = "WindowsXP";
                        break;
                    }
                case OperatingSystemFamily.Windows2003:
                case OperatingSystemFamily.Windows2003R2:
                    {
                        systemType = "Windows2003";
                        break;
                    }
                case OperatingSystemFamily.WindowsVista:
                    {
                        systemType = "WindowsVista";
                        break;
                    }
                case OperatingSystemFamily.Windows2008:
                case OperatingSystemFamily.Windows2008R2:
                    {
                        systemType = "Windows2008";
                        break;
                    }
                case OperatingSystemFamily.Windows7:
                    {
                        systemType = "Windows7";
                        break;
                    }
                case OperatingSystemFamily.Windows8:
                    {
                        systemType = "Windows8";
                        break;
                    }
                case OperatingSystemFamily.Windows81:
                    {
                        systemType = "Windows81";
                        break;
                    }
                case OperatingSystemFamily.Windows10:
                    {
                        systemType = "Windows10";
                        break;
                    }
                case OperatingSystemFamily.Windows2012:
                case OperatingSystemFamily.Windows2012R2:
                    {
                        systemType = "Windows2012";
                        break;
                    }
                case OperatingSystemFamily.WindowsNT:
                    {
                        systemType = "WindowsNT";
                        break;
                    }
                case OperatingSystemFamily.Debian6:
                case OperatingSystemFamily.Debian60:
                case OperatingSystemFamily.Debian70:
                case OperatingSystemFamily.Debian80:
                case OperatingSystemFamily.Debian90:
                case OperatingSystemFamily.DebianLatest:
                    {
                        systemType = "Debian";
                        break;
                    }
                case OperatingSystemFamily.Ubuntu10:
                case OperatingSystemFamily.Ubuntu1004:
                case OperatingSystemFamily.Ubuntu1110:
                case OperatingSystemFamily.Ubuntu1204:
                case OperatingSystemFamily.Ubuntu1304:
                case OperatingSystemFamily.Ubuntu1404:
                case OperatingSystemFamily.Ubuntu1604:
                case OperatingSystemFamily.Ubuntu1804:
                case OperatingSystemFamily.Ubuntu1910:
                case OperatingSystemFamily.Ubuntu2004:
                case OperatingSystemFamily.Ubuntu2204:
                case OperatingSystemFamily.UbuntuLatest:
                    {
                        systemType = "Ubuntu";
                        break;
                    }
                case OperatingSystemFamily.OpenSUSE10:
                case OperatingSystemFamily.OpenSUSE101:
                case OperatingSystemFamily.OpenSUSE111:
                case OperatingSystemFamily.OpenSUSE121:
                case OperatingSystemFamily.OpenSUSE131:
                case OperatingSystemFamily.OpenSUSE421:
                case OperatingSystemFamily.OpenSUSE423:
                case OperatingSystemFamily.OpenSUSE150:
                case OperatingSystemFamily.OpenSUSE151:
                case OperatingSystemFamily.OpenSUSE152:
                case OperatingSystemFamily.OpenSUSE153:
                    {
                        systemType = "OpenSUSE";
                        break;
                    }
                case OperatingSystemFamily.RedHat:
                case OperatingSystemFamily.RedHat3:
                case OperatingSystemFamily.RedHat4:
                case OperatingSystemFamily.RedHat5:
                case OperatingSystemFamily.RedHat6:
                case OperatingSystemFamily.RedHat7:
                case OperatingSystemFamily.RedHat71:
                case OperatingSystemFamily.RedHat72:
                case OperatingSystemFamily.RedHat73:
                case OperatingSystemFamily.RedHat74:
                case OperatingSystemFamily.RedHat75:
                case OperatingSystemFamily.RedHat76:
                case OperatingSystemFamily.RedHat77:
                case OperatingSystemFamily.RedHat78:
                case OperatingSystemFamily.RedHat79:
                case OperatingSystemFamily.RedHat80:
                case OperatingSystemFamily.RedHat81:
                case OperatingSystemFamily.RedHat82:
                case OperatingSystemFamily.RedHat83:
                case OperatingSystemFamily.RedHat84:
                case OperatingSystemFamily.RedHat90:
                    {
                        systemType = "RedHat";
                        break;
                    }
                case OperatingSystemFamily.Oracle4:
                case OperatingSystemFamily.Oracle5:
                case OperatingSystemFamily.Oracle6:
                case OperatingSystemFamily.Oracle7:
                    {
                        systemType = "Oracle";
                        break;
                    }
                case OperatingSystemFamily.Linux:
                    {
                        systemType = "Linux";
                        break;
                    }
                case OperatingSystemFamily.Unknown:
                default:
                    {
                        systemType = "Other";
                        break;
                    }
            }

            // On x64, "_64" is added to every name except Windows2000's. Ubuntu2004 on x64 gives
            // "Ubuntu_64", Windows2000 on x64 stays "Windows2000", and Unknown on x64 gives
            // "Other_64". Any non-x64 architecture leaves the name bare.
            return systemType + (architecture == ProcessorArchitecture.x64 && system != OperatingSystemFamily.Windows2000 ? "_64" : "");
        }

        /// <summary>
        /// Only BiosType.UEFI selects "efi"; every other value selects "bios".
        /// </summary>
        private static string GetBiosTypeString(VirtualMachineParameters virtualMachineParameters)
        {
            string biosType = virtualMachineParameters.SystemBiosType == BiosType.UEFI ? "efi" : "bios";
            return biosType;
        }

        /// <summary>
        /// Reconciles the location with the machine file on the host, then applies the hardware
        /// settings by Uuid. The location is changed in place, so the caller's object may come back
        /// with a different Uuid.
        /// </summary>
        private static void SetVirtualMachineParameters(IVirtualBoxClient client, VirtualBoxVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters)
        {
            string virtualMachinePath = client.GetFullVirtualMachinePath(location.Name, location.Path);
            if (client.VirtualMachineExistsAtPath(virtualMachinePath))
            {
                string actualId = client.GetVirtualMachineIdAtPath(virtualMachinePath);
                // The Uuid read from the file is adopted only when it is present, differs from
                // location.Uuid and is not Guid.Empty. It has to be settled here because every
                // later call addresses the machine by location.Uuid.
                if (actualId != null && actualId != location.Uuid && actualId != Guid.Empty.ToString())
                {
                    location.Uuid = actualId;
                }

                string actualName = client.GetVirtualMachineNameAtPath(virtualMachinePath);
                // When the name stored in the file differs from location.Name, the client is asked
                // to rename the machine, given the Uuid and the location.
                if (actualName != location.Name)
                {
                    client.RenameVirtualMachine(location.Uuid, location);
                }
            }
            else
            {
                // With no file at the path built from location.Name, the rename is issued by Uuid
                // without comparing names.
                client.RenameVirtualMachine(location.Uuid, location);
            }

            client.SetMemoryMegabytes(location.Uuid, (uint)virtualMachineParameters.RamMegabytes);
            // ProcessorCount is cast to uint and multiplied by CoresPerProcessor, giving the same
            // total as in ModifyVirtualMachine.
            client.SetProcessorsCount(location.Uuid, (uint)virtualMachineParameters.ProcessorCount * virtualMachineParameters.CoresPerProcessor);
            client.SetNetworkAdaptersCount(location.Uuid, virtualMachineParameters.EthernetAdapterCount);
            client.SetBiosType(location.Uuid, GetBiosTypeString(virtualMachineParameters));
            // Video memory is fixed at 64 MB for every machine, whatever the parameters say.
            client.SetVideoMemoryMegabytes(location.Uuid, 64);
            // IO APIC is switched on only for Windows families; for other families no IO APIC call
            // is made.
            if (virtualMachineParameters.OperatingSystemFamily.IsWindows())
            {
                client.SetIOAPICExtendedFeature(location.Uuid, true);
            }
        }

        private static void EnsureVirtualMachineIsPoweredOff(IVirtualBoxClient client, VirtualBoxVirtualMachineLocation location)
        {
            // IsVirtualMachinePoweredOff receives the whole location. Any state it does not report
            // as off raises VirtualMachineIsOnlineException with a localized message naming the
            // machine.
            if (!client.IsVirtualMachinePoweredOff(location))
            {
                string message = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualMachineIsRunning, location.Name);
                throw new VirtualMachineIsOnlineException(message);
            }
        }
    }
}
