namespace Replay.Common.Implementation.Drivers
{
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;

    // Disable StyleCop rule forcing the XML documentation for fields which make no sense due to DataContract.
    #pragma warning disable 1591

    /// <summary>
    /// Contains snapshot of file system state.
    /// </summary>
    [DataContract(Name = "fatFileSystemStateSnapshot", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FatFileSystemStateSnapshot
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FatFileSystemStateSnapshot"/> class. 
        /// </summary>
        public FatFileSystemStateSnapshot()
        {
            // DataContractSerializer does not run this constructor, so a deserialized snapshot
            // whose data lacks fileStates ends up with a null FileStates rather than an empty
            // collection.
            this.FileStates = new Collection<FileState>();
        }
        
        /// <summary>
        /// Gets or sets the file states.
        /// </summary>
        /// <value>
        /// The file states.
        /// </value>
        [DataMember(Name = "fileStates")]
        public Collection<FileState> FileStates { get; set; }        
    }
}
