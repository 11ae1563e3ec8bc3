// Stands in for ClusProperties of MsClusTypeLib (msclus.dll COM interop), which no registry serves.
using System.Collections.ObjectModel;

namespace MsClusTypeLib
{
    public class ClusProperties : Collection<ClusProperty>
    {
    }
}
