/*
 * Wraps the host services container so that an unhandled-exception handler is registered before
 * the base container starts. Any startup failure is logged before being rethrown.
 */
using Replay.Common.Diag.Exceptions;
using Replay.Common.Ioc;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Common.Implementation.Services
{
    public class ServicesContainer : Replay.ServiceHost.Implementation.Services.ServicesContainer
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public ServicesContainer(IContainer container) : base(container)
        {

        }

        public override void Start()
        {
            try
            {
                // Registration comes before base.Start so the handler is already in place while
                // the base services start.
                SehHandler.RegisterUnhandledExceptionHandler();
                base.Start();
            }
            catch (System.Exception e)
            {
                _logger.ErrorException(e, "Failed to start services container");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
