/*
 * Returns the first object that a WMI collection enumerates, or null when the collection
 * enumerates nothing.
 */
using System.Management;

namespace Replay.Common.Implementation.WmiApi
{
    public static class ManagementObjectCollectionExtension
    {
        public static ManagementObject GetFirstOrDefaultObjectFromCollection(this ManagementObjectCollection collection)
        {
            foreach (ManagementObject item in collection)
            {
                return item;
            }

            // Reached only when the collection yields no item.
            return null;
        }
    }
}
