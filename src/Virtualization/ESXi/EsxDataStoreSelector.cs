using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;

namespace Replay.Common.Implementation.Virtualization.ESXi
{
    public static class EsxDataStoreSelector
    {
        /// <summary>
        /// Select a datastore, based on its name, disk allocation policy, and required space.
        /// </summary>
        /// <param name="diskNumber">Necessary to found a destination datastore for an exact disk.</param>
        /// <param name="selectedDataStore">Datastore name, chosen by a user in case of a disk originally resided on several datastores.</param>
        /// <param name="requiredFreeSpace">Free space required on a destination datastore.</param>
        /// <param name="location">Container with disk allocation policy and declared datastore names.</param>
        /// <param name="dataStoreTempFreeSpace">Contains available free space on a destination datastore.</param>
        public static string GetDataStoreId(uint diskNumber, string selectedDataStore, ulong requiredFreeSpace,
            IVmwareEsxVirtualMachineLocation location, IDictionary<IEsxDatastore, ulong> dataStoreTempFreeSpace)
        {
            // This is the fallback for both policies, and for any other policy value.
            string dataStoreId = selectedDataStore;

            switch (location.AllocationPolicy)
            {
                case VmwareEsxDiskAllocation.Variable:
                    // Under a variable policy, a per-disk mapping overrides the user's choice. A
                    // disk without a mapping keeps selectedDataStore.
                    VmwareEsxDiskStorageMapping diskSpecificSelectedDataStore = location.DiskStorageMappings.FirstOrDefault(dsm => dsm.DiskNumber == diskNumber);
                    if (diskSpecificSelectedDataStore != null)
                    {
                        dataStoreId = diskSpecificSelectedDataStore.DatastoreId;
                    }
                    break;

                case VmwareEsxDiskAllocation.Fixed:
                    // The comparison is strict, so a datastore with exactly requiredFreeSpace is
                    // skipped.
                    var dataStoresWithEnoughFreeSpace = dataStoreTempFreeSpace.Where(ds => ds.Value > requiredFreeSpace).ToList();
                    if (dataStoresWithEnoughFreeSpace.Any())
                    {
                        // Best fit: picks the smallest qualifying free space. For example, with 50
                        // required and stores of 40, 60 and 200, it picks 60. Ties go to
                        // dictionary enumeration order.
                        dataStoreId = dataStoresWithEnoughFreeSpace.OrderBy(bds => bds.Value).First().Key.Id;
                    }
                    break;
            }

            return dataStoreId;
        }
    }
}
