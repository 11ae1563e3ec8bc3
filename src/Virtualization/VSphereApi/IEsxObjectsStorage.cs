namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Storage of ESX objects.
    /// </summary>
    public interface IEsxObjectsStorage : IEsxObjectsProvider
    {
        /// <summary>
        /// Tries the add the ESX object.
        /// </summary>
        /// <param name="esxObject">The esx object.</param>
        /// <returns><value>true</value> if object is added.</returns>
        bool TryAdd(EsxObjectBase esxObject);

        /// <summary>
        /// Removes the ESX object with the specified identifier.
        /// </summary>
        /// <param name="id">The esx object identifier.</param>
        /// <returns><value>true</value> if an ESX object with the specified identifier has been removed.</returns>
        bool Remove(string id);

        /// <summary>
        /// Removes all ESX objects.
        /// </summary>
        void Clear();
    }
}
