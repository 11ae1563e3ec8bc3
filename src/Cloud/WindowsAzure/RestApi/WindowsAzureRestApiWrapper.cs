/*
 * Queries the Azure Service Management REST API for one subscription through an injected request
 * executor, and marks VM role sizes with availability flags. ListVirtualMachineRoleSizes makes
 * three GET calls in turn (locations, role sizes, subscription usage) and combines their results.
 * Each GET helper treats a non-empty Error as failure. On failure it parses the error body with
 * WindowsAzureErrorResponseParser and throws WindowsAzureRequestExecutionFailedException with that
 * message; otherwise the XML body goes to a dedicated parser.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;
    using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement;
    using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper;
    using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.CloudServiceManagement;
    using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Errors;

    public sealed class WindowsAzureRestApiWrapper : IWindowsAzureRestApiWrapper
    {
        /// <summary>
        /// Matches names containing "Standard_" followed by DS or GS, digits and an optional _v
        /// suffix, or by F, digits and "s". Traced: Standard_DS3, Standard_GS2, Standard_DS2_v2 and
        /// Standard_F4s match, while Standard_D3 and Standard_F4 do not. The pattern is unanchored
        /// and case-sensitive.
        /// </summary>
        private const string PremiumStorageRoleSizesRegexPattern = "Standard_(?:([DG]S)\\d+(?:_v\\d+)?|(F\\d+s))";
        private readonly IWindowsAzureRestApiRequestExecutor _requestExecutor;
        private readonly string _subscriptionId;
        /// <summary>
        /// Built once per wrapper instance and reused for every size name checked.
        /// </summary>
        private readonly Regex _premiumStorageRoleSizesRegex = new Regex(PremiumStorageRoleSizesRegexPattern, RegexOptions.Compiled);

        public WindowsAzureRestApiWrapper(IWindowsAzureRestApiRequestExecutor requestExecutor, string subscriptionId)
        {
            _requestExecutor = requestExecutor;
            _subscriptionId = subscriptionId;
        }

        public WindowsAzureVirtualMachineSizeMetadataCollection ListVirtualMachineRoleSizes(string location)
        {
            // The name match is exact and case-sensitive. For an unknown location, an info object
            // with no sizes is used, so every size is flagged NotAvailableInLocation.
            WindowsAzureResourceLocationInfo locationInfo = ListLocationsProperties()
                .FirstOrDefault(info => info.Name == location) ?? new WindowsAzureResourceLocationInfo { VirtualMachinesRoleSizes = new string[0] };

            // The flags below are combined with |=, so each check adds to what the metadata
            // already carries, and one size can end up with several flags.
            WindowsAzureVirtualMachineSizeMetadataCollection virtualMachineRoleSizesMetadata = ListAllVirtualMachineRoleSizeMetadatas();
            // Each of these calls throws on an error body, which ends the method before any flag
            // is set.
            AzureSubscriptionUsageInfo subscriptionUsageInfo = GetAzureSubscriptionUsageInfo();

            foreach (WindowsAzureVirtualMachineSizeMetadata virtualMachineRoleSizesMetadataItem in virtualMachineRoleSizesMetadata)
            {
                // Example: with 4 available cores, an 8-core size gets LimitedCapacity but a
                // 4-core size does not, because the test is strictly greater.
                if (virtualMachineRoleSizesMetadataItem.NumberOfCores > subscriptionUsageInfo.AvailableCoreCount)
                {
                    virtualMachineRoleSizesMetadataItem.VirtualMachineSizeAvailabilityFlags |= VirtualMachineSizeAvailabilityFlags.LimitedCapacity;
                }

                if (_premiumStorageRoleSizesRegex.IsMatch(virtualMachineRoleSizesMetadataItem.Name))
                {
                    virtualMachineRoleSizesMetadataItem.VirtualMachineSizeAvailabilityFlags |= VirtualMachineSizeAvailabilityFlags.HighPerformanceStorage;
                }

                // Contains uses default string equality here, so "standard_a1" would not match
                // "Standard_A1" in the location's list.
                if (!locationInfo.VirtualMachinesRoleSizes.Contains(virtualMachineRoleSizesMetadataItem.Name))
                {
                    virtualMachineRoleSizesMetadataItem.VirtualMachineSizeAvailabilityFlags |= VirtualMachineSizeAvailabilityFlags.NotAvailableInLocation;
                }
            }

            // The collection from ListAllVirtualMachineRoleSizeMetadatas is returned itself, with
            // its items changed in place.
            return virtualMachineRoleSizesMetadata;
        }

        /// <summary>
        /// Gets the subscription usage information.
        /// </summary>
        /// <returns>A <see cref="AzureSubscriptionUsageInfo"/> instance.</returns>
        public AzureSubscriptionUsageInfo GetAzureSubscriptionUsageInfo()
        {
            var requestUri = new Uri(String.Format(CultureInfo.InvariantCulture, "https://management.core.windows.net/{0}", _subscriptionId));

            WindowsAzureRestApiResponse response = _requestExecutor.ExecuteGetRequest(requestUri);

            if (String.IsNullOrEmpty(response.Error))
            {
                // Unlike the two helpers below, an empty successful body is handed to the parser
                // as it is rather than mapped to an empty result.
                return WindowsAzureSubscriptionInfoParser.Parse(response.XmlResponseContent);
            }

            // Error is expected to hold Azure's XML error body. If it cannot be parsed, the
            // parser's own exception is thrown instead of this one.
            throw new WindowsAzureRequestExecutionFailedException(WindowsAzureErrorResponseParser.Parse(response.Error).ErrorMessage);
        }

        /// <summary>
        /// Lists all virtual machine role sizes and properties.
        /// </summary>
        /// <returns>A <see cref="WindowsAzureVirtualMachineSizeMetadataCollection"/> instance.</returns>
        private WindowsAzureVirtualMachineSizeMetadataCollection ListAllVirtualMachineRoleSizeMetadatas()
        {
            var requestUri = new Uri(String.Format(CultureInfo.InvariantCulture, "https://management.core.windows.net/{0}/rolesizes", _subscriptionId));

            WindowsAzureRestApiResponse response = _requestExecutor.ExecuteGetRequest(requestUri);

            if (String.IsNullOrEmpty(response.Error))
            {
                // An empty successful body yields an empty collection, which leaves
                // ListVirtualMachineRoleSizes nothing to flag.
                return String.IsNullOrEmpty(response.XmlResponseContent)
                    ? new WindowsAzureVirtualMachineSizeMetadataCollection()
                    : WindowsAzureVirtualMachineSizeMetadataParser.Parse(response.XmlResponseContent);
            }

            throw new WindowsAzureRequestExecutionFailedException(WindowsAzureErrorResponseParser.Parse(response.Error).ErrorMessage);
        }

        /// <summary>
        /// Lists all locations-properties along with the available virtual machine role sizes.
        /// </summary>
        /// <returns>A collection of <see cref="WindowsAzureResourceLocationInfo"/> instances.</returns>
        private IEnumerable<WindowsAzureResourceLocationInfo> ListLocationsProperties()
        {
            var requestUri = new Uri(String.Format(CultureInfo.InvariantCulture, "https://management.core.windows.net/{0}/locations", _subscriptionId));

            WindowsAzureRestApiResponse response = _requestExecutor.ExecuteGetRequest(requestUri);

            if (String.IsNullOrEmpty(response.Error))
            {
                // An empty successful body yields an empty list, so the caller falls back to
                // location info with no sizes. The cast gives both branches of the conditional the
                // same type.
                return String.IsNullOrEmpty(response.XmlResponseContent)
                    ? (IEnumerable<WindowsAzureResourceLocationInfo>)new List<WindowsAzureResourceLocationInfo>()
                    : WindowsAzureResourceLocationsParser.Parse(response.XmlResponseContent);
            }

            throw new WindowsAzureRequestExecutionFailedException(WindowsAzureErrorResponseParser.Parse(response.Error).ErrorMessage);
        }
    }
}
