namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Xml;

    using Replay.Common.Contracts.Cloud;

    /// <summary>
    /// Data contract serialization helpers.
    /// </summary>
    public static class DataContractSerialization
    {
        /// <summary>
        /// Serializes ContractObject to the disk.
        /// </summary>
        /// <param name="item">Item to serialize.</param>
        /// <param name="path">Full path to the file to create.</param>
        /// <typeparam name="T">Type of item to serialize.</typeparam>
        public static void ContractObjectToDisk<T>(T item, string path)
        {
            // FileMode.Create truncates an existing file, so a failed write leaves a partial or
            // empty file in place of the old one.
            using (FileStream fs = File.Open(path, FileMode.Create, FileAccess.ReadWrite))
            {
                DataContractSerializer contractSerializer = new DataContractSerializer(typeof(T));
                contractSerializer.WriteObject(fs, item);
            }
        }

        /// <summary>
        /// Serializes ContractObject to the cloud.
        /// </summary>
        /// <param name="item">Item to serialize.</param>
        /// <param name="path">Full path to the file to create.</param>
        /// <param name="cloudProvider">Cloud provider to be used for serializing object.</param>
        /// <param name="containerName">Cloud container name.</param>
        /// <param name="cancellationToken">Allows canceling cloud operation.</param>
        /// <typeparam name="T">Type of item to serialize.</typeparam>
        public static void ContractObjectToCloud<T>(T item, string path, ICloudProvider cloudProvider, string containerName, CancellationToken cancellationToken)
        {
            // The writer is disposed at the end of the using block, so any flush or upload done on
            // dispose happens there and its failure surfaces from this method.
            using (Stream stream = cloudProvider.GetWriter(containerName, path, cancellationToken, null))
            {
                DataContractSerializer contractSerializer = new DataContractSerializer(typeof(T));
                contractSerializer.WriteObject(stream, item);
            }
        }

        /// <summary>
        /// Deserializes ContractObject from the disk.
        /// </summary>
        /// <param name="path">Full path to the file to read.</param>
        /// <typeparam name="T">Type of item to deserialize.</typeparam>
        /// <returns>Newly created item.</returns>
        public static T ContractObjectFromDisk<T>(string path)
        {
            // XmlReader.Create with a path opens the file itself and closes it when the reader is
            // disposed.
            using (var reader = XmlReader.Create(path))
            {
                var serializer = new DataContractSerializer(typeof(T));
                // Passing true verifies the root element name against T's contract, so a file
                // written for another type is rejected rather than half-read.
                return (T)serializer.ReadObject(reader, true);
            }
        }

        /// <summary>
        /// Deserializes ContractObject from the cloud.
        /// </summary>
        /// <param name="path">Full path to the file to read.</param>
        /// <param name="cloudProvider">Cloud provider to be used for deserializing object.</param>
        /// <param name="containerName">Cloud container name.</param>
        /// <typeparam name="T">Type of item to deserialize.</typeparam>
        /// <returns>Newly created item.</returns>
        [SuppressMessage(
            "Microsoft.Usage", 
            "CA2202:Do not dispose objects multiple times", 
            Justification = "All is ok")]
        public static T ContractObjectFromCloud<T>(string path, ICloudProvider cloudProvider, string containerName)
        {
            // The read cannot be cancelled because CancellationToken.None is always passed.
            using (Stream stream = cloudProvider.GetReader(containerName, path, CancellationToken.None))
            using (XmlReader reader = XmlReader.Create(stream))
            {
                // The root name and namespace are checked below, so a blob written for a different
                // type fails with a serialization exception.
                var serializer = new DataContractSerializer(typeof(T));
                return (T)serializer.ReadObject(reader, true);
            }
        }

        /// <summary>
        /// Serializes ContractObject to byte array.
        /// </summary>
        /// <param name="obj">Item to serialize.</param>
        /// <typeparam name="T">Type of item to serialize.</typeparam>
        /// <returns>Contract object in byte[] format.</returns>
        public static byte[] ContractObjectToByteArray<T>(T obj)
        {
            // The runtime type of obj is used, not T, so a null obj throws here and a derived
            // object round-trips only when read back as that same type.
            DataContractSerializer serializer = new DataContractSerializer(obj.GetType());
            byte[] bytes;

            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, obj);
                bytes = stream.ToArray();
            }

            return bytes;
        }

        /// <summary>
        /// Deserializes ContractObject from byte array.
        /// </summary>
        /// <param name="value">Item to deserialize.</param>
        /// <typeparam name="T">Type of item to Deserialize.</typeparam>
        /// <returns>Contract object in T format.</returns>
        [SuppressMessage(
            "Microsoft.Reliability", 
            "CA2000: Call System.IDisposable.Dispose on object 'StringReader' before all references to it are out of scope", 
            Justification = "It complies about double dispose if wrap it by using(...)")]
        public static T ByteArrayToContractObject<T>(byte[] value)
        {
            // A null array throws here; an empty array reaches ReadObject and fails there as
            // malformed XML.
            using (MemoryStream stream = new MemoryStream(value))
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// It gets ContractObject Data size.
        /// </summary>
        /// <param name="obj">Contract Object.</param>
        /// <typeparam name="T">Type of item to get data size.</typeparam>
        /// <returns>DataSize.</returns>
        public static long GetContractObjectDataSize<T>(T obj)
        {
            // The size is the full serialized XML length in bytes, computed by writing the whole
            // object into memory.
            DataContractSerializer serializer = new DataContractSerializer(obj.GetType());

            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, obj);
                return stream.Length;
            }
        }
    }
}
