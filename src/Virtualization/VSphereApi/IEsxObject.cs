namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;

    using Replay.Common.Contracts.Virtualization.VSphereApi;

    /// <summary>
    /// An object of a vSphere inventory: its managed object id, type and name, and its children
    /// in one of the inventory's views.
    /// </summary>
    public interface IEsxObject
    {
        string Id { get; }

        string Name { get; }

        string EsxType { get; }

        IEnumerable<IEsxObject> GetChildren(InventoryViewKind viewKind);
    }
}
