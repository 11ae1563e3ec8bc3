/*
 * Reports a Windows service's state to the Service Control Manager through an injected Win32
 * wrapper. The constructor starts a background task that waits on two manual-reset events. While
 * the resume event is set, the task resends the current status every second, and the stop event
 * ends it. The starting and stopping notifications set a pending state and resume polling. The
 * started and stopped notifications pause polling and send the final state once, and Dispose stops
 * the task, waits for it, then releases the events.
 */
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.ServiceExtension;
using Replay.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Common.Implementation.Services
{
	public class ServiceStatusReporter : IServiceStatusReporter, IDisposable
	{
		#region Private fields
		private const int ServiceControlManagerPollingInterval = 1000; //[msec]
		/// <summary>
		/// Win32 service type for a service that runs in its own process.
		/// </summary>
		private const int ServiceWin32OwnProcess = 0x00000010;

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private bool _disposed;

		private readonly IWin32 _win32;
		private readonly IntPtr _serviceHandle;

		private ManualResetEvent _stopPollingEvent = new ManualResetEvent(false);
		private ManualResetEvent _resumePollingEvent = new ManualResetEvent(false);

		private ServiceStatus _serviceStatus;
		private Task _pollingTask;

		#endregion

		public ServiceStatusReporter(IWin32 win32, IntPtr serviceHandle)
		{
			_serviceStatus.ServiceType = ServiceWin32OwnProcess;

			// Stop is always accepted; PreShutdown is added only when the platform supports it.
			_serviceStatus.ControlsAccepted = ServiceAccepts.Stop;
			if (ExtendedServiceBase.IsPreShutdownSupported())
			{
				_serviceStatus.ControlsAccepted = _serviceStatus.ControlsAccepted | ServiceAccepts.PreShutdown;
			}

			_serviceHandle = serviceHandle;
			_win32 = win32;
			// The task runs at once but blocks in WaitAny until a notification or Dispose sets an
			// event, so nothing is reported before that.
			_pollingTask = Task.Factory.StartNew(PollingTask);
		}

		/// <summary>
		/// Notification about service starting event
		/// </summary>
		public void OnServiceStarting()
		{
			_serviceStatus.CurrentState = ServiceState.StartPending;
			_logger.Debug("Polling SCM with status '{0}'", _serviceStatus.CurrentState);
			ResumePolling();
		}

		/// <summary>
		/// Notification about service started event
		/// </summary>
		public void OnServiceStarted()
		{
			// The resume event is reset first so the loop blocks at its next wait instead of
			// repeating reports; the final Running state is then sent once directly.
			PausePolling();
			_serviceStatus.CurrentState = ServiceState.Running;
			_logger.Debug("Service started. Sending '{0}' status", _serviceStatus.CurrentState);
			ReportStatus();
		}

		/// <summary>
		/// Notification about service stopping event
		/// </summary>
		public void OnServiceStopping()
		{
			_serviceStatus.CurrentState = ServiceState.StopPending;
			_logger.Debug("Polling SCM with status '{0}'", _serviceStatus.CurrentState);
			ResumePolling();
		}

		/// <summary>
		/// Notification about service stopped event
		/// </summary>
		public void OnServiceStopped()
		{
			PausePolling();
			_serviceStatus.CurrentState = ServiceState.Stopped;
			_logger.Debug("Service stopped. Sending '{0}' status", _serviceStatus.CurrentState);
			ReportStatus();
		}

		#region Implement IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With disposing false the method returns at once, so only an explicit Dispose releases
		/// the events and the task.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposing)
			{
				return;
			}

			if (_disposed)
			{
				return;
			}

			// The task must finish before the handles it waits on are disposed. If it faulted,
			// Wait throws, the exception is rethrown, and the events stay undisposed with
			// _disposed still false.
			StopPolling();
			if (_stopPollingEvent != null)
			{
				_stopPollingEvent.Dispose();
				_stopPollingEvent = null;
			}

			if (_resumePollingEvent != null)
			{
				_resumePollingEvent.Dispose();
				_resumePollingEvent = null;
			}

			if (_pollingTask != null)
			{
				_pollingTask.Dispose();
				_pollingTask = null;
			}

			_disposed = true;
		}

		#endregion

		#region Private methods
		private void ResumePolling()
		{
			// Resuming needs a non-zero handle and an undisposed object; the loop would otherwise
			// report to an invalid handle or wait on disposed events.
			if (_serviceHandle == IntPtr.Zero)
			{
				throw new InvalidOperationException(ServicesLocalization.ServiceHandleIsInvalid);
			}

			if (_disposed)
			{
				throw new InvalidOperationException(ServicesLocalization.ObjectHasBeenDisposed);
			}

			_resumePollingEvent.Set();
		}

		private void PausePolling()
		{
			_resumePollingEvent.Reset();
		}

		private void StopPolling()
		{
			_logger.Debug("Stopping polling task...");

			_stopPollingEvent.Set();

			try
			{
				_pollingTask.Wait();
				_logger.Debug("Polling task stopped");
			}
			catch (Exception e)
			{
				_logger.DebugException(e, "Polling task failed");
				throw;
			}
		}

		private void PollingTask()
		{
			while (true)
			{
				//Wait
				var theWaits = new[] { _resumePollingEvent, _stopPollingEvent };
				int theReturn = WaitHandle.WaitAny(theWaits);
				// WaitAny returns the index of the signalled handle, so index 1 means stop and
				// index 0 means report.
				if (theReturn == Array.IndexOf(theWaits, _stopPollingEvent)) //Stop polling event has been set
				{
					//Stop polling
					_logger.Debug("Stop polling event has been set. Returning from function...");
					return;
				}

				ReportStatus();

				// Pauses one second between reports while the resume event stays set.
				Thread.Sleep(ServiceControlManagerPollingInterval);
			}
		}

		private void ReportStatus()
		{
			_win32.SetServiceStatus(_serviceHandle, _serviceStatus);
		}
		#endregion
	}
}
