/*
 * Hands out VimService instances from a queue of up to 10 pre-built ones. Every Create starts a
 * background refill. On the first call the queue is empty, so an instance is built synchronously
 * while the refill builds ten more. Later calls usually dequeue a ready instance, and the refill
 * tops the queue back up to 10.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
  public class VimServiceFactory : IVimServiceFactory
  {
    private const int BufferCount = 10;
    private readonly object _lockFillBuffer;

    private readonly ConcurrentQueue<VimApi.VimService> _vimServices;

    public VimServiceFactory()
    {
      _vimServices = new ConcurrentQueue<VimApi.VimService>();
      _lockFillBuffer = new object();
    }

    public VimApi.VimService Create()
    {
      return GetSingleInstance();
    }

    private VimApi.VimService GetSingleInstance()
    {
      if (_vimServices.Any())
      {
        VimApi.VimService instance;
        var succeed = _vimServices.TryDequeue(out instance);
        // A failed dequeue or a null entry falls through to building a fresh instance, so Create
        // still returns one.
        if (succeed && instance != null)
        {
          FillBuffer();
          return instance;
        }
      }

      FillBuffer();
      return CreateSingleInstance();
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It should be disposed elsewhere")]
    private void FillBuffer()
    {
      Task.Factory.StartNew(() =>
      {
        // The lock stops two refills from computing the shortage at once and overfilling the
        // queue. Dequeues are not locked, so Count can drop while a refill runs.
        lock (_lockFillBuffer)
        {
          var count = BufferCount - _vimServices.Count;
          if (count > 0)
          {
            Parallel.For(0, count, index => _vimServices.Enqueue(CreateSingleInstance()));
          }
        }
      }).IgnoreExceptions();
    }

    private static VimApi.VimService CreateSingleInstance()
    {
      return new VimApi.VimService();
    }
  }
}
