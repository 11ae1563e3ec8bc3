/*
 * Builds storage services, choosing between a Win32-based implementation and a VDS-based one.
 * Create checks the OS version first, then the metadata flag, while ForceCreateVds skips both
 * checks. The VDS service and WMI wrapper factory are resolved from the container only on first
 * use, then shared by every service this factory builds.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Storage.VdsWrapper;
using Replay.Common.Ioc;

namespace Replay.Common.Implementation.Storage
{
	public class StorageServiceFactory : IStorageServiceFactory
	{
		private readonly IContainer _container;
		private readonly IWin32 _win32;
		private readonly ITevoLibWrapper _driverApi;
		private readonly Lazy<IVdsService> _vdsService;
		private readonly Lazy<IWmiWrapperFactory> _wmiWrapperFactory;
		private readonly IAdvancedDiskFactory _advancedDiskFactory;

		public StorageServiceFactory(IContainer container, IWin32 win32, ITevoLibWrapper driverApi, IAdvancedDiskFactory advancedDiskFactory)
		{
			_container = container;
			_win32 = win32;
			_driverApi = driverApi;
			// Resolving lazily means the VDS service is never created if only Win32-based services
			// are built.
			_vdsService = new Lazy<IVdsService>(() => _container.Resolve<IVdsService>());
			_wmiWrapperFactory = new Lazy<IWmiWrapperFactory>(() => _container.Resolve<IWmiWrapperFactory>());
			_advancedDiskFactory = advancedDiskFactory;
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
			Justification = "Factory implementation")]
		public IStorageService Create(bool enableWinApiServiceMetadata = true)
		{
			var osVersionInfo = (OSVersionInfo)_win32.GetVersionEx();
			if (osVersionInfo.OsFamily < OSFamily.WinXP)
			{
				return new StorageServiceWinApi(_win32, _driverApi, _wmiWrapperFactory.Value);
			}
			// Reached only on XP or later; the default true means a plain Create() call still gets
			// the Win32-based service.
			if (enableWinApiServiceMetadata)
			{
				return new StorageServiceWinApi(_win32, _driverApi, _wmiWrapperFactory.Value);
			}
			return new StorageServiceVds(_vdsService.Value, _win32, _driverApi, _wmiWrapperFactory.Value, _advancedDiskFactory);
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
			Justification = "Factory implementation")]
		public IStorageService ForceCreateVds()
		{
			// Each call builds a new instance, and the factory keeps no reference to it.
			return new StorageServiceVds(_vdsService.Value, _win32, _driverApi, _wmiWrapperFactory.Value,  _advancedDiskFactory);
		}
	}
}
