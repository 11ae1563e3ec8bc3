using System;

namespace Replay.ServiceHost.Implementation.Services
{
    /// <summary>
    /// A service of the host: initialized when the host's services container starts, disposed
    /// with the host.
    /// </summary>
    public abstract class BaseService : IDisposable
    {
        public virtual void Initialize()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
