/*
 * Makes shared record rings (ICircularBuffer) for a named file, capped at maxSize.
 */
using System;

namespace Replay.Common.Contracts.Buffers
{
    public interface ICircularBufferFactory
    {
        ICircularBuffer Create(string file, long maxSize);

        ICircularBuffer CreateFileCircularBuffer(Action releaseCallback, string file, long maxSize);
    }
}
