namespace Miverex.Common.Containers.Contracts.Buffers
{
    /// <summary>
    /// Hands out the buffers a connection handler works with; the handlers of this library call
    /// none of its members.
    /// </summary>
    public interface IBufferAllocator<T>
    {
    }
}
