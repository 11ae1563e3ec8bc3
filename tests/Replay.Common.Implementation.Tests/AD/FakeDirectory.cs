using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text.RegularExpressions;
using Moq;
using Replay.Common.Implementation.AD;

namespace Replay.Common.Implementation.Tests.AD
{
    /// <summary>
    /// Directory objects without a server: each is a set of attributes, handed out as the
    /// <see cref="QueryResult"/> a directory read gives.
    /// </summary>
    internal static class FakeDirectory
    {
        /// <summary>
        /// A QueryResult over the attributes. Mono's PropertyCollection has a non-public
        /// constructor that binds to no server; its values are then only the ones added here.
        /// </summary>
        public static QueryResult Entry(IDictionary<string, object[]> attributes)
        {
            var properties = (PropertyCollection)Activator.CreateInstance(typeof(PropertyCollection), true);
            foreach (var attribute in attributes)
            {
                properties[attribute.Key].AddRange(attribute.Value);
            }

            return new QueryResult(properties);
        }

        /// <summary>
        /// An object's attributes from name, value pairs; a string value holds its values split by '|'.
        /// </summary>
        public static Dictionary<string, object[]> Object(params object[] pairs)
        {
            var attributes = new Dictionary<string, object[]>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                attributes[(string)pairs[i]] = pairs[i + 1] is string text ? text.Split('|') : new[] { pairs[i + 1] };
            }

            return attributes;
        }

        /// <summary>
        /// An IActiveDirectory over the objects (each with its distinguishedName): FindObjects
        /// matches every (name=value) term of the filter, GetObject the distinguished name, and
        /// the parent of a name is the name less its first part.
        /// </summary>
        public static Mock<IActiveDirectory> Over(params Dictionary<string, object[]>[] objects)
        {
            var directory = new Mock<IActiveDirectory>();
            directory.Setup(d => d.FindObjects(It.IsAny<string>(), It.IsAny<Action<QueryResult>>()))
                .Callback((string filter, Action<QueryResult> found) =>
                {
                    var terms = Regex.Matches(filter, @"\((\w+)=([^()]*)\)").Cast<System.Text.RegularExpressions.Match>().ToList();
                    foreach (var match in objects.Where(o => terms.All(t => o.TryGetValue(t.Groups[1].Value, out var values)
                        && values.Any(v => string.Equals(v.ToString(), t.Groups[2].Value, StringComparison.OrdinalIgnoreCase)))).ToList())
                    {
                        found(Entry(match));
                    }
                });
            directory.Setup(d => d.GetObject(It.IsAny<string>(), It.IsAny<Action<QueryResult>>()))
                .Callback((string path, Action<QueryResult> found) => found(Entry(objects.Single(o => (string)o["distinguishedName"][0] == path))));
            directory.Setup(d => d.GetParentDistinguishedName(It.IsAny<string>())).Returns((string name) => name.Substring(name.IndexOf(',') + 1));
            return directory;
        }
    }
}
