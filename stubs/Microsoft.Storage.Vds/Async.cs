// Stand-in for Microsoft.Storage.Vds.Async of the VDS interop library: the handle of an
// asynchronous VDS operation. The in-memory service finishes every operation before it returns
// the handle, so the handle is always complete.
using System;
using System.Threading;

namespace Microsoft.Storage.Vds
{
    public class Async : IAsyncResult, IDisposable
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(true);

        internal Async(object result, AsyncCallback callback, object state)
        {
            Result = result;
            AsyncState = state;
            callback?.Invoke(this);
        }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => _done;

        public bool CompletedSynchronously => true;

        public bool IsCompleted => true;

        internal object Result { get; }

        internal static T End<T>(IAsyncResult asyncResult)
        {
            var async = asyncResult as Async ?? throw new VdsException("Not an operation of this service");
            return (T)async.Result;
        }

        public void Dispose()
        {
            _done.Dispose();
        }
    }
}
