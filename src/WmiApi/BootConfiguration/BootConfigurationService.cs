/*
 * Opens or creates BCD stores through the static methods of the WMI BcdStore class in root\wmi,
 * which is bound once and shared by all service instances. Both paths check for a missing result
 * or a false ReturnValue and then raise BootConfigurationException with a localized message. On
 * success the returned Store object is wrapped in BcdStore. Before creating a store, the service
 * prepares the target path: it makes a missing folder and handles an existing file as the caller
 * asks.
 */
using System;
using System.IO;
using System.Management;
using JetBrains.Annotations;
using Replay.Common.Contracts.WmiApi.BootConfiguration;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    public class BootConfigurationService : IBootConfigurationService
    {
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private static ManagementClass WmiBcdStoreClass => LazyWmiBcdStoreClass.Value;

        public IBcdStore OpenSystemStore()
        {
            _logger.Debug("Open the system BCD store");
            return OpenStore(string.Empty);
        }

        public IBcdStore OpenStore([CanBeNull] string bcdFileLocation)
        {
            // The log shows a placeholder whenever no file is given, whether the value is null or
            // empty.
            _logger.Debug("Open the BCD store {0}",
                string.IsNullOrEmpty(bcdFileLocation) ? "<SYSTEM STORE>" : bcdFileLocation);

            var inputParams = WmiBcdStoreClass.GetMethodParameters("OpenStore");
            // The location is passed through unchanged, null included.
            inputParams["File"] = bcdFileLocation;

            var outputResult = WmiBcdStoreClass.InvokeMethod("OpenStore", inputParams, null);
            if (outputResult == null || (bool) outputResult["ReturnValue"] == false)
            {
                var message = SafeFormatter.Format(
                    WmiApiLocalization.Culture,
                    WmiApiLocalization.UnableOpenBcdStoreError,
                    bcdFileLocation);

                throw new BootConfigurationException(message);
            }

            return new BcdStore(outputResult["Store"] as ManagementBaseObject);
        }

        public IBcdStore CreateStore([NotNull] string bcdFileLocation, bool removeStoreIfExists)
        {
            _logger.Debug("Create the new BCD store {0}", bcdFileLocation);

            var fileInfo = new FileInfo(bcdFileLocation);
            // A missing parent folder is created only when its drive root exists. An unknown root
            // throws BootConfigurationException before any folder is made.
            if (!fileInfo.Directory.Exists)
            {
                if (!fileInfo.Directory.Root.Exists)
                {
                    var message = SafeFormatter.Format(
                        WmiApiLocalization.Culture,
                        WmiApiLocalization.RootPathDoesNotExistsError,
                        fileInfo.Directory.Root);

                    throw new BootConfigurationException(message);
                }

                fileInfo.Directory.Create();
            }

            // An existing file is deleted only when removeStoreIfExists is true. Otherwise
            // creation stops with BootConfigurationException, so this method never overwrites an
            // existing file.
            if (File.Exists(bcdFileLocation))
            {
                if (removeStoreIfExists)
                {
                    _logger.Debug("The '{0}' already exists. Deleting it", bcdFileLocation);
                    File.Delete(bcdFileLocation);
                }
                else
                {
                    var message = SafeFormatter.Format(
                        WmiApiLocalization.Culture, 
                        WmiApiLocalization.BcdStoreAlredyExistsError,
                        bcdFileLocation);

                    throw new BootConfigurationException(message);
                }
            }

            // At this point the file is absent, either because it never existed or because it was
            // just deleted.
            var inputParams = WmiBcdStoreClass.GetMethodParameters("CreateStore");
            inputParams["File"] = bcdFileLocation;

            var outputResult = WmiBcdStoreClass.InvokeMethod("CreateStore", inputParams, null);
            if (outputResult == null || (bool) outputResult["ReturnValue"] == false)
            {
                var message = SafeFormatter.Format(
                    WmiApiLocalization.Culture,
                    WmiApiLocalization.UnableCreateBcdStoreError,
                    bcdFileLocation);

                throw new BootConfigurationException(message);
            }

            return new BcdStore(outputResult["Store"] as ManagementBaseObject);
        }

        /// <summary>
        /// Lazy delays binding the WMI class until the first store call and, by default, makes that
        /// first creation thread-safe. The static field lets one binding serve every service
        /// instance.
        /// </summary>
        private static readonly Lazy<ManagementClass> LazyWmiBcdStoreClass = new Lazy<ManagementClass>(
            () => new ManagementClass("root\\wmi", "BcdStore", null));
    }
}
