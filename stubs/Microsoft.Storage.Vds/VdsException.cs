// Stand-in for Microsoft.Storage.Vds.VdsException of the VDS interop library: a failed VDS call,
// the COM error (if any) as inner exception.
using System;

namespace Microsoft.Storage.Vds
{
    public class VdsException : Exception
    {
        public VdsException(string message)
            : base(message)
        {
        }

        public VdsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
