// Stands in for ClusResGroups of MsClusTypeLib (msclus.dll COM interop), which no registry serves.
using System.Collections.ObjectModel;

namespace MsClusTypeLib
{
    public class ClusResGroups : Collection<ClusResGroup>
    {
    }
}
