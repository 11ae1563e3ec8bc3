namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>Represents a virtual machine snapshot.</summary>
    public class EsxVirtualMachineSnapshot : EsxObjectBase
    {
        /// <summary>Initializes a new instance of the <see cref="EsxVirtualMachineSnapshot"/>
        /// class.</summary>
        /// <param name="server">The EsxServer.</param>
        /// <param name="mor">The managed object reference.</param>
        /// <param name="name">the name.</param>
        /// <param name="isQuiesced">is quiesced.</param>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly",
            MessageId = "Quiesced", Justification = "Esx term")]
        public EsxVirtualMachineSnapshot(IEsxServerInternal server, VimApi.ManagedObjectReference mor, string name, bool isQuiesced)
            : base(mor)
        {
            // Name and quiesced state are stored exactly as given with no validation, so a null or
            // empty name is kept. The managed object reference was already passed to the base
            // constructor.
            this.Name = name;
            this.IsQuiesced = isQuiesced;
            this.EsxServer = server;
        }

        /// <summary>Gets or sets whether the instance is quiesced.</summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly",
            MessageId = "Quiesced", Justification = "Esx term")]
        public bool IsQuiesced { get; set; }
    }
}
