/*
 * The storage controllers that GetStorageControllerDetails returns, as a Collection.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Appliance
{
    public class OpenManageStorageControllerDetailsCollection : Collection<OpenManageStorageControllerDetails>
    {
    }
}
