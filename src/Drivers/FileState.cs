namespace Replay.Common.Implementation.Drivers
{
    using System;
    using System.Runtime.Serialization;

    // Disable StyleCop rule forcing the XML documentation for fields which make no sense due to DataContract.
    #pragma warning disable 1591

    /// <summary>
    /// Contains data to describe state of file system file.
    /// </summary>
    [DataContract(Name = "fileState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileState
    {
        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        /// <summary>
        /// Gets or sets the last modification timestamp.
        /// </summary>
        /// <value>
        /// The last modification timestamp.
        /// </value>
        [DataMember(Name = "lastModificationTimestamp")]
        public DateTime LastModificationTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the creation timestamp.
        /// </summary>
        /// <value>
        /// The creation timestamp.
        /// </value>
        [DataMember(Name = "creationTimestamp")]
        public DateTime CreationTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the file name hash.
        /// </summary>
        /// <value>
        /// The file name hash.
        /// </value>
        [DataMember(Name = "fileNameHash")]
        public int FileNameHash { get; set; }
    }
}
