// Stands in for ClusProperty of MsClusTypeLib (msclus.dll COM interop), which no registry serves.
namespace MsClusTypeLib
{
    public class ClusProperty
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
