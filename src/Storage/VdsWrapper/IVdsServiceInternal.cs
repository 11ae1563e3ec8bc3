/*
 * Adds Lock, which returns an IDisposable that the caller must dispose, for example through a
 * using block.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;

    public interface IVdsServiceInternal : IVdsService
    {
        IDisposable Lock();
    }
}
