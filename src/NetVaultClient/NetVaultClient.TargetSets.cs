/*
 * Builds and sends the client's two target-set requests: create and delete. Each method fills an
 * ExpandoObject with named fields and passes it, with an operation name, to QuerySingle, then
 * ignores the QueryResult. CreateTargetSet copies the caller's settings directly and leaves the
 * media-target and reuse fields to SetupMediaTarget and SetupReuseOptions, which write into the
 * same object before it is sent.
 */
namespace Replay.Common.Implementation.NetVaultClient
{
    using System;
    using System.Dynamic;

    using Replay.Common.Implementation.NetVaultClient.Contracts;
    using Replay.Common.Implementation.NetVaultClient.Core;

    /// <summary>
    /// Netvault client API, connects to the local instance and perform all calls through REST requets
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        #region methods

        /// <summary>
        /// Configures a named target set to which data can be backed up.
        /// </summary>
        /// <param name="targetSet">The target set parameters.</param>
        public void CreateTargetSet(CreateTargetSet targetSet)
        {
            // Each assignment on the ExpandoObject adds a property by that exact name, so these
            // names are what QuerySingle receives and renaming one changes the request.
            dynamic parameters = new ExpandoObject();
            parameters.classname = "NVBUDatabaseService";
            parameters.AnyDevice = targetSet.AnyDevice;
            parameters.AutoLabelMedia = targetSet.AutoLabelMedia;
            parameters.FirstJobOnMedia = targetSet.FirstJobOnMedia;
            parameters.LocalDrivesOnly = targetSet.LocalDrivesOnly;
            parameters.MediaRequestTimeoutEnable = targetSet.MediaRequestTimeoutEnable;
            // The helpers add their fields to the same parameters object in place, so they must
            // run before QuerySingle is called.
            SetupMediaTarget(targetSet, parameters);

            parameters.MediaTimeoutTime = targetSet.MediaTimeoutTimeMinutes;
            parameters.MinimumSpaceBeforeBackUp = targetSet.MinimumSpaceBeforeBackup;
            parameters.MinimumSpaceRequired = targetSet.MinimumSpaceRequired;
            SetupReuseOptions(targetSet, parameters);

            parameters.SetName = targetSet.SetName;
            // Device ids are joined into one comma-separated string, e.g. ids 3 and 7 give "3,7",
            // and an empty list gives an empty string.
            parameters.TargetDevice = string.Join(",", targetSet.TargetDeviceIds);
            parameters.WriteProtectMedia = targetSet.WriteProtectMedia;
            parameters.targetkeys = new[]
                                          {
                                              new TargetKey
                                                  {
                                                      CreationClassName = "NVBUBackupTargetSet",
                                                      ServiceId = "NVBU-xxxxx"
                                                  }
                                          };
            // The returned QueryResult is discarded, so this method returns nothing about the
            // outcome to its caller.
            this.QuerySingle<QueryResult>("CreateTargetSet", parameters);
        }
        /// <summary>
        /// Delete the indicated target set.
        /// </summary>
        /// <param name="name">The name of the target set to delete.</param>
        public void DeleteTargetSet(string name)
        {
            dynamic parameters1 = new ExpandoObject();
            parameters1.CreationClassName = "NVBUDatabaseService";
            parameters1.SetName = name;
            // The set name goes inside a key object, parameters1, which is the only element of
            // targetkeys, while the outer object names the class to act on.
            dynamic parameters2 = new ExpandoObject();
            parameters2.classname = "NVBUBackupTargetSet";
            parameters2.targetkeys = new[] { parameters1 };
            this.QuerySingle<QueryResult>("DeleteTargetSet", parameters2);
        }
        #endregion
    }
}
