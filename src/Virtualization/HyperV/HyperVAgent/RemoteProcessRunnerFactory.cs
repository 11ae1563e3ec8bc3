/*
 * Builds a RemoteProcessRunner for a remote machine. It opens a new WMI connection with the given
 * credentials, timeout value and cancellation token, and wraps it in WmiServices; every call
 * creates its own connection and runner.
 */
using System.Threading;
using Replay.Common.Implementation.WmiApi;
using Replay.Common.Implementation.WmiApi.Services;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
   public class RemoteProcessRunnerFactory : IRemoteProcessRunnerFactory
   {
      public IRemoteProcessRunner Create(string remoteMachine, string userName, string password, int timeoutInMilliseconds, CancellationToken cancellationToken)
      {
         Wmi remoteMachineWmi = new Wmi(
            remoteMachine,
            userName,
            password,
            timeoutInMilliseconds,
            cancellationToken,
            true);

         WmiServices remoteMachineWmiServices = new WmiServices(remoteMachineWmi);

         RemoteProcessRunner remoteProcessRunner = new RemoteProcessRunner(remoteMachineWmiServices);

         return remoteProcessRunner;
      }
   }
}
