namespace Replay.Common.Implementation.Services
{
    using System;

    /// <summary>
    /// Provides an interface to report the service status to the SCM.
    /// </summary>
    public interface IServiceStatusReporter : IDisposable
    {
        /// <summary>
        /// Invoked when the service is starting.
        /// </summary>
        void OnServiceStarting();

        /// <summary>
        /// Invoked when the service has started.
        /// </summary>
        void OnServiceStarted();

        /// <summary>
        /// Invoked when the service is stopping.
        /// </summary>
        void OnServiceStopping();

        /// <summary>
        /// Invoked when the service has stopped.
        /// </summary>
        void OnServiceStopped();
    }
}
