/*
 * Checks deep cloning of a data contract, in typed and untyped form, and a round trip through the
 * binary serializer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Implementation.Utilities;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class SerializationTests
    {
        [DataContract]
        public class Settings
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public List<int> Ports { get; set; }
        }

        [Fact]
        public void ClonesAndRoundTripsDataContracts()
        {
            var original = new Settings { Name = "node", Ports = new List<int> { 80, 443 } };

            var clone = original.Clone();
            Assert.NotSame(original, clone);
            // The list is a new instance with equal contents, so the clone is deep and changing
            // one list leaves the other alone.
            Assert.NotSame(original.Ports, clone.Ports);
            Assert.Equal("node", clone.Name);
            Assert.Equal(original.Ports, clone.Ports);

            // The untyped overload takes the object and its Type and returns object, so the caller
            // casts.
            var untyped = (Settings)DataContractCloning.Clone((object)original, typeof(Settings));
            Assert.Equal(original.Ports, untyped.Ports);

            var bytes = BinarySerializer.Serialize(original);
            var restored = BinarySerializer.Deserialize<Settings>(bytes);
            Assert.Equal("node", restored.Name);
            Assert.Equal(original.Ports, restored.Ports);
        }
    }
}
