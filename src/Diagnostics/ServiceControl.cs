/*
 * Stops, restarts and force-kills Windows services through ServiceController, and uses WMI queries
 * on win32_service to map service names to process IDs. Both public entry points share one private
 * stop routine, and restart then starts the service on the same controller. If a stop fails or
 * times out and force is set, that routine kills the service's process instead.
 */
using Replay.Common.Implementation.ServiceProcesses;
using Replay.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;

namespace Replay.Common.Implementation.Diagnostics
{
   public class ServiceControl : IServiceControl
   {
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      public string CurrentProcessServiceName
      {
         get
         {
            // Matches this process's ID in win32_service and returns the first row's name, so a
            // process hosting several services yields one name, and a process that is no service
            // yields null.
            string query = "select name from win32_service where processid = " + CurrentProcessId;
            using (var searcher = new ManagementObjectSearcher(query))
            {
               foreach (ManagementObject obj in searcher.Get())
               {
                  return (string)obj["NAME"];
               }
            }
            return null;
         }
      }
      public int CurrentProcessId { get { return Process.GetCurrentProcess().Id; } }

      public void RestartService(string serviceName, TimeSpan waitTimeout, bool force)
      {
         _logger.Debug("Restarting '{0}'", serviceName);
         using (ServiceController controller = new ServiceController(serviceName))
         {
            // Any service not in the Running state is left untouched here, so Start is then called
            // on it in whatever state it reports.
            StopService(serviceName, waitTimeout, force, controller);

            _logger.Debug("Restarting");
            controller.Start();

            _logger.Debug("Service '{0}' has been successfully restarted", serviceName);
         }
      }
      public void StopService(string serviceName, TimeSpan waitTimeout, bool force)
      {
         _logger.Debug("Stopping '{0}'", serviceName);
         using (ServiceController controller = new ServiceController(serviceName))
         {
            StopService(serviceName, waitTimeout, force, controller);
         }
      }
      private static void StopService(string serviceName, TimeSpan waitTimeout, bool force, ServiceController controller)
      {
         if (controller.Status == ServiceControllerStatus.Running)
         {
            // Stays false when a caught error is swallowed because force is set, which leads to
            // the process kill below; without force the error is rethrown. Other exception types
            // escape uncaught.
            bool stopped = false;
            try
            {
               controller.Stop();
               controller.WaitForStatus(ServiceControllerStatus.Stopped, waitTimeout);
               stopped = true;
            }
            catch (Win32Exception e)
            {
               _logger.ErrorException(e, "Attempt to stop the service failed");
               if (!force)
               {
                  throw;
               }
            }
            catch (System.ServiceProcess.TimeoutException e)
            {
               _logger.ErrorException(e, "Timeout waiting for service to stop");
               if (!force)
               {
                  throw;
               }
            }

            if (!stopped)
            {
               ForciblyKillServiceProcess(serviceName, waitTimeout);
            }

            _logger.Debug("Service '{0}' stopped successfully", serviceName);
         }
         else
         {
            _logger.Debug("Service '{0}' status {1} indicates it's not running, so no need to stop it", serviceName, controller.Status);
         }
      }

      public static void ForciblyKillServiceProcess(string serviceName, TimeSpan waitTimeout)
      {
         _logger.Debug("Applying the ban hammer to '{0}'", serviceName);

         uint processId = GetProcessIdForService(serviceName);
         // Zero comes back both when the service has no running process and when no service by
         // that name exists; either way nothing is killed and no error is raised.
         if (processId == 0)
         {
			_logger.Debug("Service '{0}' does not have an associated process", serviceName);
         }
         else
         {
			Process process = Process.GetProcessById((int)processId);
			_logger.Debug("Tracked service '{0}' down to process ID {1}, process name '{2}'.  Stopping it", serviceName, processId,
						  process.ProcessName);

			process.Kill();
			// Kill does not wait for the exit, so this wait confirms it; ServiceHelper's five
			// minutes gives 300000 ms.
			if (!process.WaitForExit((int)waitTimeout.TotalMilliseconds))
			{
			   _logger.Error("Process ID {0} ('{1}') cannot be stopped; restart is failed", processId, process.ProcessName);
			   throw new InvalidOperationException(DiagnosticsLocalization.UnableToStopTheService);
			}
         }
      }

      private static uint GetProcessIdForService(string serviceName)
      {
         // Escaping keeps a quote or backslash in the name from ending the WQL string literal
         // early.
         string query = "select processid from win32_service where name = '" + EscapeWqlString(serviceName) + "'";
         using (var searcher = new ManagementObjectSearcher(query))
         {
            foreach (ManagementObject obj in searcher.Get())
            {
               return (uint)obj["processid"];
            }
         }
         return 0;
      }

      private static string EscapeWqlString(string value)
      {
         if (string.IsNullOrEmpty(value))
         {
            return value;
         }

         // Backslashes are doubled first so the backslash added before a quote is not doubled
         // again: a'b\c becomes a\'b\\c.
         return value.Replace(@"\", @"\\").Replace("'", @"\'");
      }
   }
}
