/*
 * Extension readers for a directory PropertyCollection that return the first value of a named
 * property as a string, int, Guid or bool, or all values as strings. A property that is not
 * present yields a default value instead of throwing.
 */
namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Linq;

    public static class PropertyCollectionExtensions
    {
        /// <summary>
        /// Converts only the first value with ToInvariantString; later values are ignored.
        /// </summary>
        public static string GetString(this PropertyCollection propertyCollection, string propertyName)
        {
            if (propertyCollection.Contains(propertyName))
            {
                return propertyCollection[propertyName][0].ToInvariantString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Always returns a new list; Cast&lt;string&gt; throws InvalidCastException if any value
        /// is not a string.
        /// </summary>
        public static IEnumerable<string> GetStringCollection(this PropertyCollection propertyCollection, string propertyName)
        {
            var result = new List<string>();
            if (propertyCollection.Contains(propertyName))
            {
                result.AddRange(propertyCollection[propertyName].Cast<string>());
            }
            return result;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int", Justification = "Identifiers should be clear about what they're providing.")]
        public static int GetInt(this PropertyCollection propertyCollection, string propertyName)
        {
            // An absent property reads as 0, the same as a stored zero.
            if (propertyCollection.Contains(propertyName))
            {
                return propertyCollection[propertyName][0].ToInt32();
            }
            return 0;
        }

        /// <summary>
        /// The first value goes through as, so anything but a byte array becomes null and the Guid
        /// constructor throws ArgumentNullException; a byte array that is not 16 bytes long throws
        /// ArgumentException.
        /// </summary>
        public static Guid GetGuid(this PropertyCollection propertyCollection, string propertyName)
        {
            if (propertyCollection.Contains(propertyName))
            {
                // Possible exception here if not found
                var value = propertyCollection[propertyName][0];
                return new Guid(value as byte[]);
            }
            return Guid.Empty;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool", Justification = "Identifiers should be clear about what they're providing.")]
        public static bool GetBool(this PropertyCollection propertyCollection, string propertyName)
        {
            // An absent property reads as false.
            if (propertyCollection.Contains(propertyName))
            {
                return propertyCollection[propertyName][0].ToBoolean();
            }
            return false;
        }
    }
}
