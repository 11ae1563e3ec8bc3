// Stands in for ClusResGroup of MsClusTypeLib (msclus.dll COM interop), which no registry serves.
namespace MsClusTypeLib
{
    public class ClusResGroup
    {
        public string Name { get; set; }

        public ClusProperties CommonProperties { get; } = new ClusProperties();
    }
}
