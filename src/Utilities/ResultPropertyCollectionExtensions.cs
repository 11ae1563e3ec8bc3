/*
 * Reads typed values from the properties of a directory search result. Each reader first checks
 * that the named property is present; if it is, it converts the first value of that property, and
 * otherwise it returns a fallback: an empty string, zero, false, Guid.Empty or an empty list.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Replay.Common.Implementation.Utilities
{
    public static class ResultPropertyCollectionExtensions
    {
        public static String GetString(this ResultPropertyCollection props, String propertyName)
        {
            if (props.Contains(propertyName))
            {
                return props[propertyName][0].ToInvariantString();
            }
            else
                return String.Empty;
        }

        /// <summary>
        /// Returns a new list, so callers get an empty sequence rather than null when the property
        /// is absent.
        /// </summary>
        public static IEnumerable<string> GetStringCollection(this ResultPropertyCollection props, String propertyName)
        {
            List<string> result = new List<string>();
            if (props.Contains(propertyName))
            {
                // Every value must be a string; Cast throws InvalidCastException on the first one
                // that is not.
                result.AddRange(props[propertyName].Cast<string>());
            }
            return result;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int", Justification = "Identifiers should be clear about what they're providing.")]
        public static Int32 GetInt(this ResultPropertyCollection props, String propertyName)
        {
            if (props.Contains(propertyName))
            {
                return props[propertyName][0].ToInt32();
            }
            else
                return default(Int32);
        }

        public static Guid GetGuid(this ResultPropertyCollection props, String propertyName)
        {
            if (props.Contains(propertyName))
            {
                var value = props[propertyName][0];
                // A value that is not a byte array becomes null through as, and the Guid
                // constructor rejects null or any array that is not exactly 16 bytes long.
                return new Guid(value as Byte[]);
            }
            else
                return Guid.Empty;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool", Justification = "Identifiers should be clear about what they're providing.")]
        public static Boolean GetBool(this ResultPropertyCollection props, String propertyName)
        {
            if (props.Contains(propertyName))
            {
                return props[propertyName][0].ToBoolean();
            }
            else
                return default(Boolean);
        }
    }
}
