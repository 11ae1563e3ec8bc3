// Part of the Hyper-V agent stand-in (see HyperVAgentHost): a failure on the agent's side reaches
// the client as the client reports a service's error, WCFClientBase.ClientServerErrorException
// around the agent's own exception.
using System;
using WCFClientBase;

namespace Replay.Common.Client
{
    internal static class HyperVAgentAnswer
    {
        public static T Of<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception exception)
            {
                throw new ClientServerErrorException(exception.Message, exception);
            }
        }

        public static void Of(Action call)
        {
            Of(() =>
            {
                call();
                return true;
            });
        }
    }
}
