/*
 * Opens VDDK connections, either with no arguments or with connect parameters plus an optional
 * snapshot, read-only mode and transport mode; the factory itself is disposable.
 */
using System;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.Implementation.Virtualization
{
    public interface IVddkLibraryConnectionFactory : IDisposable
    {
        IVddkConnection Connect();

        IVddkConnection Connect(ConnectParameters connectParameters, string snapshot = null,
            bool openReadOnly = false, string transportMode = null);
    }
}
