/*
 * Builds an ICommonClient for one service address given as a Uri.
 */
using System;

namespace Replay.Common.Client
{
    public interface ICommonClientFactory
    {
        ICommonClient Create(Uri uri);
    }
}
