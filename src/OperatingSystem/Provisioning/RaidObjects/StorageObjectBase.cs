namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
    
    /// <summary>
    /// Base class for storage objects.
    /// </summary>
    public abstract class StorageObjectBase : IStorageObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StorageObjectBase"/> class.
        /// </summary>
        /// <param name="storageObjectsProvider">The <see cref="IStorageObjectsProvider"/> instance that can manage specified storage object.</param>
        /// <param name="id">The storage object's unique identifier.</param>
        /// <param name="name">The storage object's name.</param>
        protected StorageObjectBase(IStorageObjectsProvider storageObjectsProvider, string id, string name)
        {
            // Every storage object keeps the provider that created it, and its Clear, GetDisks and
            // similar calls go back to that provider. Id and Name are fixed here and never change,
            // since their setters are private and only this constructor assigns them.
            this.StorageObjectsProvider = storageObjectsProvider;
            this.Id = id;
            this.Name = name;
        }

        #region IStorageObject implementation

        /// <summary>
        /// Gets storage object unique identifier.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets name of the storage object.
        /// </summary>
        public string Name { get; private set; }

        #endregion

        /// <summary>
        /// Gets value indicating storage objects provider instance managing the storage object.
        /// </summary>
        protected IStorageObjectsProvider StorageObjectsProvider { get; private set; }
    }
}
