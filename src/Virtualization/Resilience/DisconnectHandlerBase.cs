using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.Implementation.Virtualization.VirtualBox;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.Implementation.Virtualization.Resilience
{
	/// <summary> The common implementation of an <see cref="IDisconnectHandler"/>. </summary>
    public abstract class DisconnectHandlerBase : IDisconnectHandler
	{
		/// <summary>
		/// Shared by every handler instance, and exposed to subclasses through Logger.
		/// </summary>
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		
		/// <summary> Specifies the number of times to retry an action if a consistent exception is repeatedly thrown. </summary>
		protected const int MaxNetworkErrorsPerAction = 3;

		private readonly IExportConfigurationService _exportConfigurationService;
		private readonly IVirtualMachine _virtualMachine;
		private readonly CancellationToken _cancellationToken;

		/// <summary>
		/// Outcome of HandleDisconnect. The caller decides from it whether to retry the action,
		/// rethrow, or turn reconnection off.
		/// </summary>
		protected enum DisconnectResolution
        {
            /// <summary> The disconnect can not be handled. </summary>
            CannotBeHandled,
            /// <summary> The disconnect was not detected, but the operation failed. </summary>
            NotDetected,
            /// <summary> The disconnect has been resolved. </summary>
            Resolved,
            /// <summary> The disconnect can not be resolved within a number of attempts (for example, exceeded timeout). </summary>
            NotResolved
        }

		/// <summary>
		/// Subclasses own the retry policy. A null callback means no one is told when disks are
		/// replaced.
		/// </summary>
		protected abstract void ExecuteWithRetryInternal(Action action, string actionName, Action<IDictionary<uint, IVirtualDisk>> virtualDisksReplacedCallback);

		protected DisconnectHandlerBase(IExportConfigurationService exportConfigurationService, IVirtualMachine virtualMachine,
			CancellationToken cancellationToken)
		{
			_exportConfigurationService = exportConfigurationService;
			_virtualMachine = virtualMachine;
			_cancellationToken = cancellationToken;
		}

		/// <summary> Gets the cancellation token for the operation. </summary>
		protected CancellationToken CancellationToken => _cancellationToken;
		/// <summary> Gets logger of the class. </summary>
		protected static ILogger Logger => _logger;

		/// <summary> <see cref="IDisconnectHandler.ExecuteWithRetry(Action,string)"/> </summary>
		public void ExecuteWithRetry(Action action, string actionName)
		{
			ExecuteWithRetryInternal(action, actionName, null);
		}

		/// <summary> Execute an operation, retrying it if network exceptions happen. Replaces disks if they have been replaced. </summary>
		/// <param name="action"> The action to execute. </param>
		/// <param name="actionName"> The name of the action for logging purposes. </param>
		/// <param name="virtualDisksReplacedCallback"> The callback to call after the disks have been replaced. </param>
		public void ExecuteWithRetry(Action action, string actionName, Action<IDictionary<uint, IVirtualDisk>> virtualDisksReplacedCallback)
		{
			ExecuteWithRetryInternal(action, actionName, virtualDisksReplacedCallback);
		}

		/// <summary> Handles the disconnect of the ESXi server. </summary>
		/// <returns> Try to handle the disconnect. </returns>
		protected DisconnectResolution HandleDisconnect()
		{
			// Read on every call, so a configuration change takes effect at the next disconnect. A
			// zero or negative timeout skips the wait loop and yields NotResolved after the first
			// failed check.
			var waitTime = _exportConfigurationService.ReadConfiguration().RetryFailedOperationTimeout;
			
			// Checked before any connection probe, so a VM that cannot reconnect is never probed.
			if (!_virtualMachine.SupportsReconnection)
			{
				return DisconnectResolution.CannotBeHandled;
			}
			
			Exception lastException;
			// A passing check right after a failure means the failure is not shown to be a network
			// drop.
			if (TryCheckConnection(out lastException))
			{
				Logger.Info("Network issues have not been detected.");
				return DisconnectResolution.NotDetected;
			}
			
			Logger.WarnException(lastException, "Connection to a virtual machine has been lost. Retrying in 1 minute.");
			OnDisconnectSpotted();

			var sw = new Stopwatch();
			sw.Start();
			
			// The elapsed time is tested only before each sleep, so the total wait can exceed the
			// timeout by up to one minute. For example, a 5 minute timeout allows about 5 checks,
			// and the last one ends near 5 minutes.
			while (sw.Elapsed < waitTime)
			{
				// Throws OperationCanceledException if cancelled during the wait, so a cancel ends
				// the loop early.
				Sleep(TimeSpan.FromMinutes(1));
				if (TryCheckConnection(out lastException))
				{
					Logger.Info("Connection to a virtual machine has been re-established after {0} minutes", (int)sw.Elapsed.TotalMinutes);
					return DisconnectResolution.Resolved;
				}

				Logger.DebugException(lastException,
					"Connection to a virtual machine has not been re-established. Retrying in 1 minute. {0}/{1} minutes elapsed", 
					(int)sw.Elapsed.TotalMinutes,
					(int)waitTime.TotalMinutes);
			}

			Logger.ErrorException(lastException, "Connection to a virtual machine has not been re-established after {0} minutes.", (int)sw.Elapsed.TotalMinutes);
			return DisconnectResolution.NotResolved;
		}

		/// <summary> Called then the disconnect has been spotted and no operation has been in progress. </summary>
		protected virtual void OnDisconnectSpotted() { }

		/// <summary> Wait a timeout and verify that the operation hasn't been cancelled. </summary>
		/// <param name="waitTime"> The time to wait. </param>
		protected void Sleep(TimeSpan waitTime)
		{
			// Returns as soon as cancellation is signalled rather than waiting the full time. The
			// next line then throws.
			CancellationToken.WaitHandle.WaitOne(waitTime);
			CancellationToken.ThrowIfCancellationRequested();
		}

		/// <summary> Checks connection and returns false if it has not been created or has been lost. </summary>
		/// <param name="exception"> The exception with which the operation has failed. Null in case of success.</param>
		/// <returns> True on success, false on failure. </returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is the try method")]
        private bool TryCheckConnection(out Exception exception)
		{
			// Any exception from VerifyConnect counts as a lost connection. The exception is
			// handed back for logging.
			try
			{
				_virtualMachine.VerifyConnect();
				exception = null;
				return true;
			}
			catch (Exception ex) // ок
			{
                exception = ex;
				return false;
			}
		}
	}
}
