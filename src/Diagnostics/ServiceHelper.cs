/*
 * Restarts or stops a service through IServiceControl with a fixed five-minute wait and force
 * always on, so a service that will not stop in time has its process killed. The static variants
 * build their own ServiceControl and are public static methods taking one string, the shape
 * OutOfProcRunner accepts.
 */
using Replay.Common.Implementation.ServiceProcesses;
using System;

namespace Replay.Common.Implementation.Diagnostics
{
   public class ServiceHelper
   {
      private static readonly TimeSpan _serviceWaitTimeout = TimeSpan.FromMinutes(5);
      private readonly IServiceControl _serviceControl;

      public ServiceHelper(IServiceControl serviceControl)
      {
         _serviceControl = serviceControl;
      }

      public static void StaticRestartService(string serviceName)
      {
         ServiceHelper helper = new ServiceHelper(new ServiceControl());
         helper.RestartService(serviceName);
      }

      public static void StaticStopService(string serviceName)
      {
         ServiceHelper helper = new ServiceHelper(new ServiceControl());
         helper.StopService(serviceName);
      }

      public void RestartService(string serviceName)
      {
         _serviceControl.RestartService(serviceName, _serviceWaitTimeout, true);
      }

      public void StopService(string serviceName)
      {
         _serviceControl.StopService(serviceName, _serviceWaitTimeout, true);
      }
   }
}
