/*
 * Decides whether an ESXi server has a usable license, caching the answer for two minutes so
 * repeated calls skip the server query. Validate reads the server's license list and throws a
 * license-expired exception unless the list has entries and at least one key is not an expired
 * trial.
 */
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Localization.Base.Contracts;
using System;
using System.Linq;

// ReSharper disable once CheckNamespace; this namespace is more concise
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class LicenseValidator
    {
        private const string LicenseIsExpired = "EXPIRED";
        private const string TrialEditionKey = "eval";
        private bool _isValidLicense;

        private IEsxServerInternal _esxServer;

		/// <summary> An object to lock on. </summary>
		private object _lock = new object();

		/// <summary> The time until which the cached license state is used. </summary>
		private DateTime _cacheTime = DateTime.MinValue;

		private int _validCacheTimeInMinutes = 2;

        public LicenseValidator(IEsxServerInternal esxServer)
        {
            _esxServer = esxServer;
        }

        public void Validate()
		{
			// The unlocked check lets callers skip the lock while the cache is fresh. The repeat
			// check inside the lock stops threads that waited behind a refresh from querying
			// again.
			if (_cacheTime < DateTime.Now)
			{
				
				lock (_lock)
				{
					if (_cacheTime < DateTime.Now)
					{
						var licenseManager = _esxServer.Connection.ServiceContent.licenseManager;
						var licenseManagerLicense = _esxServer.GetDynamicProperty(licenseManager, "licenses") as VimApi.LicenseManagerLicenseInfo[];
						// A single good key is enough: with one expired trial key and one
						// non-trial key, All returns false, so the license counts as valid.
						_isValidLicense = !licenseManagerLicense.IsNullOrEmpty() && !licenseManagerLicense.All(IsKeyExpired);
						_cacheTime = DateTime.Now.AddMinutes(_validCacheTimeInMinutes);
						
					}
				}
			}

			// This runs on every call, so a cached invalid state keeps throwing until the cache
			// lapses and a refresh finds a good key.
			if (!_isValidLicense)
			{
				throw new VSphereLicenseExpiredException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ESXiServerLicenseExpired, _esxServer.Server));
			}
        }

        private static bool IsKeyExpired(VimApi.LicenseManagerLicenseInfo key)
        {
            // Only trial-edition keys can be expired; such a key is expired when any string
            // property contains EXPIRED, in any letter case.
            if (string.Equals(key.editionKey, TrialEditionKey))
            {
                foreach (var keyAnyValue in key.properties)
                {
                    if (keyAnyValue.value is string)
                    {
                        if (((string)keyAnyValue.value).ToUpperInvariant().Contains(LicenseIsExpired))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
