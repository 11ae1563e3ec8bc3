/*
 * Base for storage wrappers: holds the management object path that identifies the underlying
 * object and the provider that subclasses call for their operations, both set at construction.
 */
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    public abstract class MsftObject : IMsftObject
    {
        internal MsftObject(
            IMsftStorageObjectsProvider provider,
            string managemntObjectPath)
        {
            MsftProvider = provider;
            ManagementObjectPath = managemntObjectPath;
        }

        public string ManagementObjectPath { get; private set; }

        protected IMsftStorageObjectsProvider MsftProvider { get; private set; }
    }
}
