namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;

    /// <summary>Represents the files of a virtual machine.</summary>
    public class EsxVirtualMachineFiles
    {
        /// <summary>Initializes a new instance of the <see cref="EsxVirtualMachineFiles"/>
        /// class.</summary>
        public EsxVirtualMachineFiles()
        {
            // Paths start empty rather than null, so readers can use them before they are set.
            this.VmxFullFilePath = string.Empty;
            this.VmFilesPath = string.Empty;
            // The setter is private, so this is the only list; callers fill it through Add instead
            // of replacing it.
            this.Files = new List<EsxVirtualMachineDisk>();
        }

        /// <summary>Gets or sets the full virtual machine configuration file VMX path of this
        /// instance.</summary>
        public string VmxFullFilePath { get; set; }

        /// <summary>Gets or sets the virtual machine files path of this instance.</summary>
        public string VmFilesPath { get; set; }

        /// <summary>Gets the files of this instance.</summary>
        public ICollection<EsxVirtualMachineDisk> Files { get; private set; }
    }
}
