using System.Collections.ObjectModel;
using System.Linq;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The SQL Server instances and databases that lie on one volume. An instance is held as a
    /// copy that lists only the databases added for this volume; instances are told apart by
    /// name, databases by name within their instance, and each is added once.
    /// </summary>
    public class SqlServerComponents
    {
        public Collection<Instance> Instances { get; set; } = new Collection<Instance>();

        public void AddInstanceToComponent(Instance instance)
        {
            if (Instances.Any(x => x.Name == instance.Name))
            {
                return;
            }

            Instances.Add(new Instance
            {
                Name = instance.Name,
                Version = instance.Version,
                IsRunning = instance.IsRunning,
                InstallPath = instance.InstallPath,
                DisplayInstallPath = instance.DisplayInstallPath,
                InstallVolume = instance.InstallVolume,
                VersionNumber = instance.VersionNumber,
                IsExpress = instance.IsExpress,
                IsCluster = instance.IsCluster,
                SqlVirtualServerName = instance.SqlVirtualServerName,
                MetadataError = instance.MetadataError
            });
        }

        /// <summary>
        /// Adds the database to the copy of its instance, which must have been added.
        /// </summary>
        public void AddDatabaseToComponent(string instanceName, Database database)
        {
            var instance = Instances.First(x => x.Name == instanceName);
            if (instance.Databases.All(x => x.Name != database.Name))
            {
                instance.Databases.Add(database);
            }
        }
    }
}
