using System;

namespace Replay.Common.Contracts.Product
{
    /// <summary>
    /// The product's release version: the version of the assembly that carries it.
    /// </summary>
    public static class ReleaseVersion
    {
        public static Version CurrentVersion => typeof(ReleaseVersion).Assembly.GetName().Version;
    }
}
