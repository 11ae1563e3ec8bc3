namespace Replay.Common.Implementation.Services
{
    using System;

    /// <summary>
    /// Represents the contract used to create <see cref="IServiceStatusReporter"/> instances.
    /// </summary>
    public interface IServiceStatusReporterFactory
    {
        /// <summary>
        /// Creates an <see cref="IServiceStatusReporter"/>.
        /// </summary>
        /// <param name="serviceHandle">The SCM handle for this service.</param>
        /// <returns>An <see cref="IServiceStatusReporter"/> instance.</returns>
        IServiceStatusReporter Create(IntPtr serviceHandle);
    }
}
