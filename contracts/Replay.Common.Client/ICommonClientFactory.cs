using System;

namespace Replay.Common.Client
{
    /// <summary>
    /// Makes clients of the product's services at an address.
    /// </summary>
    public interface ICommonClientFactory
    {
        ICommonClient Create(Uri address);
    }
}
