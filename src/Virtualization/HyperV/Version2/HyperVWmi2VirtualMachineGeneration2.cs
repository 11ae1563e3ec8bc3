/*
 * Adapts the Hyper-V WMI virtual machine base class to generation 2 machines. The constructor
 * rejects setups without VHDX. VM settings gain a secure boot flag and the generation 2 subtype,
 * and any request for an IDE controller is redirected to a SCSI controller with free slots. DVD
 * drives are added by running a PowerShell command against the VM's ID and are confirmed by
 * reading the device list again. Boot sources are sorted by type and written back through
 * ModifySystemSettings only when the order actually changes.
 */
namespace Replay.Common.Implementation.Virtualization.HyperV.Version2
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using System.Threading;

    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.HyperV;
    using Replay.Common.Implementation.PowerShellExecution;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Generation 2 virtual machine implementation for Hyper-V.
    /// </summary>
    public class HyperVWmi2VirtualMachineGeneration2 : HyperVWmi2VirtualMachine
    {
        /// <summary>
        /// Placeholder {0} takes the VM ID and {1} the controller number, and the doubled braces
        /// turn into the literal braces of the PowerShell script block.
        /// </summary>
        [SuppressMessage(
            "StyleCop.CSharp.DocumentationRules",
            "SA1650:ElementDocumentationMustBeSpelledCorrectly",
            Justification = "Spelling is correct in context.")]
        private const string AddDvdCmdlet =
            "PowerShell.exe -Command {{Get-VM -Id ('{0}') | Add-VMDvdDrive -ControllerNumber {1}}}";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="HyperVWmi2VirtualMachineGeneration2"/> class.
        /// </summary>
        /// <param name="hyperVWmiConnection">Hyper-V WMI connection.</param>
        /// <param name="hyperVHelper">Hyper-V helper.</param>
        /// <param name="hyperVExtendedParameters">Hyper-V extended parameters.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public HyperVWmi2VirtualMachineGeneration2(
            IHyperVWmiConnection hyperVWmiConnection,
            IHyperVHelper hyperVHelper,
            HyperVExtendedParameters hyperVExtendedParameters,
            CancellationToken cancellationToken)
            : base(hyperVWmiConnection, hyperVHelper, hyperVExtendedParameters, cancellationToken)
        {
            // The base constructor has already run and stored the parameters, so the check reads
            // them from there; throwing means no instance reaches the caller.
            if (this.HyperVExtendedParameters.UseVhdx == false)
            {
                throw new HyperVException(VirtualizationLocalization.HyperVGeneration2SupportsOnlyVhdx);
            }
        }

        /// <inheritdoc />
        protected override int Generation
        {
            get { return 2; }
        }

        /// <inheritdoc />
        protected override Dictionary<string, object> GetVmSettingsParametersDictionary(
            string name,
            string description,
            string location)
        {
            // Dictionary.Add throws if the base dictionary already holds either key, so the two
            // keys below must not also be set by the base.
            var parameters = base.GetVmSettingsParametersDictionary(name, description, location);

            parameters.Add("SecureBootEnabled", this.HyperVExtendedParameters.SecureBoot);
            parameters.Add("VirtualSystemSubType", "Microsoft:Hyper-V:SubType:2");

            return parameters;
        }

        /// <inheritdoc />
        protected override ManagementDevice GetStorageController(
            VirtualMachineStorageController storageController,
            int controllerIndex = -1)
        {
            // IDE is swapped for ScsiFreeOnly before delegating, so callers asking for IDE get a
            // SCSI controller, while controllerIndex passes through unchanged.
            if (storageController == VirtualMachineStorageController.Ide)
            {
                Logger.Warn("Hyper-V Generation 2 VMs don't support IDE controllers. SCSI controller will be used.");
                storageController = VirtualMachineStorageController.ScsiFreeOnly;
            }

            return base.GetStorageController(storageController, controllerIndex);
        }

        /// <inheritdoc />
        protected override ManagementDevice AddDvdDriveInternal()
        {
            // Only one DVD drive is allowed, and an existing one makes the method throw before
            // anything is changed.
            if (GetDvdDrive(this.GetVirtualMachineDevices()) != null)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.CannotAddDvdDriveAlreadyExists));
            }

            // The controller is picked first because its InstanceId supplies the controller number
            // in the command.
            var storageController = this.GetStorageController(VirtualMachineStorageController.ScsiFreeOnly);

            // The VM object's WMI Name property serves as the ID that Get-VM -Id looks up.
            var virtualMachineId = Convert.ToString(this.VirtualMachine["Name"], CultureInfo.InvariantCulture);

            // Single quotes are doubled so the ID stays inside the single-quoted PowerShell
            // literal, so a'b becomes a''b; a null ID is passed as null, which string.Format
            // renders as empty text.
            var command = string.Format(
                CultureInfo.InvariantCulture,
                AddDvdCmdlet,
                virtualMachineId == null ? null : virtualMachineId.Replace("'", "''"),
                GetControllerNumber(storageController.InstanceId));

            // The script gets an empty parameter dictionary and CancellationToken.None, so the
            // instance's cancellation token does not stop this step.
            var result = PowerShell.RunPowerShellScript(
                command,
                new Dictionary<string, object>(),
                false,
                CancellationToken.None);

            // The script output is only logged and is not used to decide success.
            if (!string.IsNullOrWhiteSpace(result))
            {
                Logger.Debug("PS script '{0}' executed with the following result '{1}'", command, result);
            }

            // Success is judged by reading the devices again: if no DVD drive appears after the
            // command, the method throws instead of returning.
            var dvdDriveDevice = GetDvdDrive(this.GetVirtualMachineDevices());
            if (dvdDriveDevice != null)
            {
                Logger.Debug(
                    "Virtual machine '{0}' attached a DVD Drive '{1}'",
                    this.VirtualMachine["Name"],
                    dvdDriveDevice.Path);
            }
            else
            {
                throw new InvalidOperationException(VirtualizationLocalization.CannotAddDvdDriveInternalError);
            }

            return dvdDriveDevice;
        }

        /// <inheritdoc />
        protected override void AttachVirtualDiskInternal(
            string diskPath,
            VirtualMachineStorageController storageController)
        {
            if (storageController == VirtualMachineStorageController.Ide)
            {
                Logger.Warn(
                    "Hyper-V Generation 2 VMs don't support IDE controllers. Virtual disk '{1}' will be attached to " +
                    "SCSI controller.");
                storageController = VirtualMachineStorageController.ScsiFreeOnly;
            }

            base.AttachVirtualDiskInternal(diskPath, storageController);
        }

        /// <summary>
        /// Sorts the entries of BootSourceOrder by the position of each source's BootSourceType in
        /// bootOrderMap, and saves the result only if it differs from the current order.
        /// </summary>
        protected override void RearrangeBootOrderInternal(ManagementObject virtualMachine)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;

            WithDispose(
                () =>
                    {
                        settingData = GetVirtualMachineSettingData(virtualMachine);

                        // Each entry is a WMI path to a boot source object, which is why the sort
                        // below opens it to read its type.
                        var bootSourceOrder = (string[])settingData["BootSourceOrder"];

                        var bootOrderMap = new List<uint>
                                               {
                                                   3u,
                                                   1u,
                                                   2u,
                                                   0u
                                               };

                        // Each path is opened as a ManagementObject to read its type, and IndexOf
                        // supplies the sort key. For example, types [0, 1, 3] give keys [3, 1, 0],
                        // so the new order is types [3, 1, 0]. A type not in the map gets -1 and
                        // sorts first, and OrderBy keeps equal keys in their original order.
                        var sortedBootSourceOrder =
                            bootSourceOrder.OrderBy(
                                x =>
                                    {
                                        using (var bootPath = new ManagementObject(x))
                                        {
                                            var bootSourceType = (uint)bootPath["BootSourceType"];

                                            return bootOrderMap.IndexOf(bootSourceType);
                                        }
                                    }).ToArray();

                        // If the order is already the same, no WMI call is made.
                        if (bootSourceOrder.SequenceEqual(sortedBootSourceOrder))
                        {
                            Logger.Debug(
                                "No need to sort the boot order of the virtual machine '{0}'",
                                virtualMachine["Name"]);
                        }
                        else
                        {
                            // The new order is set only on the local setting data copy and takes
                            // effect only once it is serialized and passed to
                            // ModifySystemSettings.
                            settingData["BootSourceOrder"] = sortedBootSourceOrder;

                            parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                                VirtualSystemManagementService,
                                "ModifySystemSettings");

                            // The settings are sent as CIM DTD 2.0 text, the embedded-instance
                            // form that the SystemSettings parameter is given here.
                            parameters["SystemSettings"] =
                                this.HyperVWmiConnection.Wmi.GetText(settingData, TextFormat.CimDtd20);

                            outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                                VirtualSystemManagementService,
                                "ModifySystemSettings",
                                parameters);

                            Logger.Debug(
                                "Boot order has been corrected for the virtual machine '{0}'",
                                virtualMachine["Name"]);
                        }
                    },
                parameters,
                settingData,
                outParams);
        }
    }
}
