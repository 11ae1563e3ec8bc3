namespace Replay.Common.Implementation.Utilities
{
    using System.IO;
    using System.Runtime.Serialization;

    /// <summary>
    /// DataContract cloning extensions.
    /// </summary>
    public static class DataContractCloning
    {
        /// <summary>
        /// Clones given strongly-typed input value with a cost of serializing and deserializing it back again.
        /// </summary>
        /// <param name="input">An argument to clone.</param>
        /// <typeparam name="T">The type of the operation the extension method is applied to.</typeparam>
        /// <returns>Clone of the argument.</returns>
        public static T Clone<T>(this T input)
        {
            // The serializer is built for the static type T, so a derived runtime type must be a
            // known type of T or serialization throws.
            DataContractSerializer dataSerializer = new DataContractSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                dataSerializer.WriteObject(stream, input);
                // Rewinding is required because WriteObject leaves the position at the end, and
                // reading from there would fail.
                stream.Seek(0, SeekOrigin.Begin);

                return (T)dataSerializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Clones a given dynamic input value with a cost of serializing and deserializing it back.
        /// </summary>
        /// <param name="input">An argument to clone.</param>
        /// <param name="serializerType">An expected type for a dynamic input to clone. Sadly, DataContractSerializer
        /// requires full type of the object to serialize.</param>
        /// <returns>Clone of the argument.</returns>
        public static object Clone(object input, System.Type serializerType)
        {
            // The caller supplies the contract type because a plain object reference gives the
            // serializer nothing to map members against.
            DataContractSerializer dataSerializer = new DataContractSerializer(serializerType);
            using (MemoryStream stream = new MemoryStream())
            {
                dataSerializer.WriteObject(stream, input);
                // Rewind before reading back, as the stream position sits at the end after
                // writing.
                stream.Seek(0, SeekOrigin.Begin);

                return dataSerializer.ReadObject(stream);
            }
        }
    }
}
