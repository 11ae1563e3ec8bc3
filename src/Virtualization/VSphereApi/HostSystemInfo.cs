/*
 * Holds one ESX host system with its CPU package array and server CPU info as three settable
 * properties; it has no logic, so callers fill and read it.
 */
using Replay.Common.Contracts.Virtualization.VSphereApi;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class HostSystemInfo
	{
		public EsxHostSystem EsxHostSystem { get; set; }

		[SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
			Justification = "In this case will be better to return array")]
		public VimApi.HostCpuPackage[] HostCpuPackages { get; set; }

		public VimApi.HostCpuInfo ServerCpuInfo { get; set; }
	}
}
