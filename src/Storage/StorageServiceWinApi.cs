/*
 * Storage service that creates Win32-based metadata for the storage layer. It rejects requests
 * that include Replay virtual disks by throwing NotSupportedException. Otherwise it builds a
 * StorageMetadataWinApi, which fills itself with disks and volumes while it is constructed,
 * passing the stored WMI wrapper factory along.
 */
using System;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.TevoLib;
using Replay.Logging;

namespace Replay.Common.Implementation.Storage
{
	public class StorageServiceWinApi : StorageServiceBase
	{
		public StorageServiceWinApi(IWin32 win32, ITevoLibWrapper driverApi, IWmiWrapperFactory wmiWrapperFactory)
			: base(win32, driverApi)
		{
			_wmiWrapperFactory = wmiWrapperFactory;
		}

		protected override IStorageMetadata CreateStorageMetadata(bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool force, bool autoMount)
		{
			if (includeReplayVirtualDisks)
			{
				throw new NotSupportedException("Replay virtual disks metadata is not supported");
			}
			
			return new StorageMetadataWinApi(this, Win32, DriverApi, _wmiWrapperFactory, includeReplayVirtualDisks, includeNonSnapableVolumes, force, autoMount);
		}

		readonly IWmiWrapperFactory _wmiWrapperFactory;
	}
}
