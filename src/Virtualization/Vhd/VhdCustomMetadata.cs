/*
 * Data-contract wrapper that carries a string-to-string dictionary of custom metadata, serialized
 * as key/value entries under a fixed namespace; the constructor starts it with an empty
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    [DataContract(Name = "vhdCustomMetadata", Namespace = "http://vendor.example/management/api/2010/05")]
    public class VhdCustomMetadata
    {
        public VhdCustomMetadata()
        {
            CustomMetadata = new VhdCustomMetadataDictionary();
        }

        [DataMember(Name = "customMetadata")]
        public VhdCustomMetadataDictionary CustomMetadata { get; set; }
    }

    [Serializable]
    [CollectionDataContract(Name = "vhdCustomMetadataDictionary", KeyName = "key", ValueName = "value", Namespace = "http://vendor.example/management/api/2010/05")]
    public class VhdCustomMetadataDictionary : Dictionary<string, string>
    {
        public VhdCustomMetadataDictionary()
        {
        }

        /// <summary>
        /// Needed for [Serializable] round-tripping, because Dictionary implements ISerializable
        /// and rebuilds its entries from the SerializationInfo passed here.
        /// </summary>
        protected VhdCustomMetadataDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
