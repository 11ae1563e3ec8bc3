using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Further Hyper-V settings of a new machine: the WMI generation to drive the host with
    /// (DetectAutomatically by default), the machine generation (1 or 2), VHDX instead of VHD,
    /// secure boot, preallocated (fixed) disks, and how the remote Hyper-V agent is deployed.
    /// </summary>
    [DataContract]
    public class HyperVExtendedParameters
    {
        public HyperVExtendedParameters()
        {
            Generation = 1;
            ShutdownRemoteHyperVAgentOnDispose = true;
        }

        [DataMember]
        public HyperVVersion HyperVVersion { get; set; }

        [DataMember]
        public int Generation { get; set; }

        [DataMember]
        public bool UseVhdx { get; set; }

        [DataMember]
        public bool SecureBoot { get; set; }

        [DataMember]
        public bool Preallocate { get; set; }

        [DataMember]
        public bool UseRandomFolderForAgent { get; set; }

        [DataMember]
        public bool ShutdownRemoteHyperVAgentOnDispose { get; set; }

        /// <summary>
        /// Throws InvalidOperationException for settings the host generation cannot give: a
        /// generation other than 1 or 2, secure boot on generation 1, and generation 2 on the v1
        /// WMI classes (2008 and 2012 hosts); an undetected version passes.
        /// </summary>
        public void Validate()
        {
            if (Generation != 1 && Generation != 2)
            {
                throw new InvalidOperationException("Hyper-V virtual machine generation must be 1 or 2.");
            }

            if (SecureBoot && Generation != 2)
            {
                throw new InvalidOperationException("Secure boot needs a generation 2 virtual machine.");
            }

            if (Generation == 2 && (HyperVVersion == HyperVVersion.Version1 || HyperVVersion == HyperVVersion.Version2))
            {
                throw new InvalidOperationException("Generation 2 virtual machines need Hyper-V 2012 R2 or later.");
            }
        }
    }
}
