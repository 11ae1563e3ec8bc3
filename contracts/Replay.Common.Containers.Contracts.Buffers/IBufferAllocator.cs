namespace Replay.Common.Containers.Contracts.Buffers
{
    /// <summary>
    /// Hands out buffers of one size; disposing a buffer gives it back.
    /// </summary>
    public interface IBufferAllocator<T>
    {
        IBuffer<T> Get();
    }
}
