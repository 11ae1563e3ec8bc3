using System;

namespace Replay.Common.Implementation.ServiceProcesses
{
   /// <summary>
   /// Stops and restarts Windows services, killing the service process when asked to force it.
   /// </summary>
   public interface IServiceControl
   {
      void RestartService(string serviceName, TimeSpan waitTimeout, bool force);

      void StopService(string serviceName, TimeSpan waitTimeout, bool force);
   }
}
