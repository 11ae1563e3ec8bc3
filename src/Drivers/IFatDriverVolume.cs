/*
 * Extends the driver volume contract with disposal and regeneration of its volume id.
 */
using System;
using Replay.Common.Contracts.Drivers;

namespace Replay.Common.Implementation.Drivers
{
	public interface IFatDriverVolume : IDriverVolume, IDisposable
	{
		void GenerateNewDriverVolumeId();
	}
}
