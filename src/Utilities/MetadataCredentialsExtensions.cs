namespace Replay.Common.Implementation.Utilities
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Sql;

    /// <summary>
    /// Class for <see cref="MetadataCredentials"/> extension methods.
    /// </summary>
    public static class MetadataCredentialsExtensions
    {
        /// <summary>
        /// Gets the collection of virtual instance credentials.
        /// </summary>
        /// <param name="metadataCredentials">
        /// The metadata credentials.
        /// </param>
        /// <param name="virtualInstances">
        /// The virtual sql instances.
        /// </param>
        /// <returns>
        /// The collection of virtual sql instance credentials.
        /// </returns>
        public static IEnumerable<VirtualInstanceCredentials> GetVirtualSqlCredentials(
            this MetadataCredentials metadataCredentials, 
            IEnumerable<SqlVirtualInstance> virtualInstances)
        {            
            Collection<VirtualInstanceCredentials> result = new Collection<VirtualInstanceCredentials>();

            // Any missing input gives an empty collection instead of null, so callers can always
            // enumerate the result.
            if (metadataCredentials != null && metadataCredentials.DefaultCredentials != null && virtualInstances != null && virtualInstances.Any())
            {
                foreach (SqlVirtualInstance virtualInstance in virtualInstances)
                {
                    // Every virtual instance gets the same default user and password, with Windows
                    // authentication turned on.
                    result.Add(new VirtualInstanceCredentials { InstanceName = virtualInstance.LocalInstanceName, VirtualServerName = virtualInstance.VirtualServerName, UserName = metadataCredentials.DefaultCredentials.UserName, PasswordDecrypted = metadataCredentials.DefaultCredentials.PasswordDecrypted, UseWindowsAuthentication = true });
                }
            }
            
            return result;
        }

        /// <summary>
        /// Returns <see cref="BaseCredentials"/> class that represents a common credentials, not for specific instance.
        /// </summary>
        /// <param name="metadataCredentials">
        /// The metadata credentials.
        /// </param>
        /// <returns>
        /// Credentials for machine.
        /// </returns>
        public static BaseCredentials GetDefaultCredentials(this MetadataCredentials metadataCredentials)
        {
            // A fresh object is always returned; without default credentials its user name and
            // password keep their default values.
            BaseCredentials credentials = new BaseCredentials();
            if (metadataCredentials != null && metadataCredentials.DefaultCredentials != null)
            {
                credentials.UserName = metadataCredentials.DefaultCredentials.UserName;
                credentials.PasswordDecrypted = metadataCredentials.DefaultCredentials.PasswordDecrypted;
            }

            return credentials;
        }
    }
}
