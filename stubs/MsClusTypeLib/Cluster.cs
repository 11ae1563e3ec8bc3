// Stands in for Cluster of MsClusTypeLib, the COM interop of msclus.dll (Windows failover cluster
// automation), which no registry serves: a machine that belongs to no cluster.
using System.Runtime.InteropServices;

namespace MsClusTypeLib
{
    public class Cluster
    {
        public string Name { get; private set; }

        public ClusResGroups ResourceGroups { get; } = new ClusResGroups();

        /// <summary>
        /// Opens the named cluster ("" for the one this machine belongs to); here there is none, so
        /// it fails as msclus does when the cluster service is not installed.
        /// </summary>
        public void Open(string bstrClusterName)
        {
            throw new COMException("The cluster service is not installed on this machine.", unchecked((int)0x80070424));
        }
    }
}
