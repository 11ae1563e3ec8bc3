namespace Replay.Common.Implementation.Utilities
{
    using System.IO;
    using System.Runtime.Serialization;

    /// <summary>
    /// Serializes and deserializes types using a data contract serializer.
    /// </summary>
    public static class BinarySerializer
    {
        /// <summary>
        /// Serializes specific object of type T.
        /// </summary>
        /// <typeparam name="T">the type of the object.</typeparam>
        /// <param name="value">the object which would be serialized.</param>
        /// <returns>serialized instance of the object. Otherwise, <c>null</c>.</returns>
        public static byte[] Serialize<T>(T value)
        {
            // The type is the declared T, not the runtime type, so a value of a derived type needs
            // that type registered as a known type.
            var ds = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                ds.WriteObject(stream, value);
                // The bytes are the serializer's XML written out as text; they are not a compact
                // binary format.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Deserializes object of type T instance from it's byte array representation.
        /// </summary>
        /// <typeparam name="T">the type of the expected serialized object.</typeparam>
        /// <param name="data">serialized instance of the object.</param>
        /// <returns>new instance of the original object.</returns>
        public static T Deserialize<T>(byte[] data)
        {
            var ds = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream(data))
            {
                // The data has to be read as the same T it was written as, otherwise ReadObject
                // throws.
                return (T)ds.ReadObject(stream);
            }
        }
    }
}
