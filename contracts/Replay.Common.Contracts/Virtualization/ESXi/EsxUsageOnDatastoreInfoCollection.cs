/*
 * Gives a list of per-datastore usage entries a type of its own.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    public class EsxUsageOnDatastoreInfoCollection : Collection<EsxUsageOnDatastoreInfo>
    {
    }
}
