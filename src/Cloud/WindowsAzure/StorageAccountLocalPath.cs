/*
 * Describes a blob storage location as a container name plus an optional folder inside it,
 * serializable both as a data contract and through the runtime's Serializable mechanism.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// The wire names come from the Name values on these attributes, so renaming a C# property does
    /// not change the serialized form.
    /// </summary>
    [DataContract(Name = "storageAccountLocalPath", Namespace = "http://ralridor.com/management/api/2010/05")]
    [Serializable]
    public class StorageAccountLocalPath
    {
        [Description("Container name")]
        [DataMember(Name = "containerName")]
        public string ContainerName { get; set; }

        [Description("Folder name. Is added after a container name https://*.blob.core.windows.net/*/folder")]
        [DataMember(Name = "folderName")]
        public string FolderName { get; set; }
    }
}
