using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.Implementation.Virtualization.VirtualBox;

namespace Replay.Common.Implementation.Virtualization.Resilience
{
    /// <summary> The disconnect handler for the regular VMs. </summary>
	public class RegularDisconnectHandler : DisconnectHandlerBase
	{
		private readonly IVirtualMachine _virtualMachine;
		/// <summary>
		/// Once set false, every later failure of any action on this handler is rethrown without
		/// retry.
		/// </summary>
		private bool _reconnectionEnabled = true;
		
		public RegularDisconnectHandler(IExportConfigurationService exportConfigurationService, IVirtualMachine virtualMachine, CancellationToken cancellationToken)
			: base(exportConfigurationService, virtualMachine, cancellationToken)
		{
			_virtualMachine = virtualMachine;
		}

		/// <summary> Execute an operation, retrying it if network exceptions happen. Replaces disks if they have been replaced. </summary>
	    /// <param name="action"> The action to execute. </param>
	    /// <param name="actionName"> The name of the action for logging purposes. </param>
	    /// <param name="virtualDisksReplacedCallback"> The callback to call after the disks have been replaced. </param>
	    protected override void ExecuteWithRetryInternal(Action action, string actionName, Action<IDictionary<uint, IVirtualDisk>> virtualDisksReplacedCallback)
	    {
		    var notDetectedResolutionCounter = 0;
		    var resolvedResolutionCounter = 0;
		    
		    while (true)
		    {
				// Checked at the top of every attempt, so a cancel after a retry pause stops
				// before running the action again.
				CancellationToken.ThrowIfCancellationRequested();
				
				try
				{
					action();
					return;
				}
				catch (OperationCanceledException) { throw; }
				catch (Exception ex)
				{
					Logger.WarnException(ex, "{0} operation has failed", actionName);
					
					if (!_reconnectionEnabled)
					{
						throw;
					}

				    switch (HandleDisconnect())
				    {
				        case DisconnectResolution.NotDetected:
				            // Do not retry in a loop: this may have happened if the con is still healthy but action has failed for some reason, retrying will have no effect
						    notDetectedResolutionCounter++;
				            // Only the first undetected failure in a row gets one extra attempt. A
				            // second one in a row rethrows the original exception.
				            if (notDetectedResolutionCounter <= 1)
				            {
					            const string message = "Network disconnect was not detected but the exception seems to be caused by it. " +
                                                       "This may happen if a disconnect was long enough to fail an operation but too short to be detected by a subsequent check. " +
                                                       "We give the operation one additional attempt";
					            Logger.Debug(message);
					            // Wait a minute before going once again: we should not retry in an infinite loop
					            Sleep(TimeSpan.FromMinutes(1));
				            }
				            else
				            {
					            // Passthrough
					            throw;
				            }
				            break;

				        case DisconnectResolution.Resolved:
						    // A detected and resolved disconnect resets the undetected streak.
						    notDetectedResolutionCounter = 0;
				            // Do not retry in a loop: there were disconnects on VM that could not be resolved and there may be one still (don't throw it away)
				            resolvedResolutionCounter++;
				            // With MaxNetworkErrorsPerAction at 3, the action runs at most 4 times
				            // for resolved disconnects, and the 4th resolved disconnect rethrows.
				            if (resolvedResolutionCounter > MaxNetworkErrorsPerAction)
				            {
					            Logger.Debug("Exceeded max number of {0} network exceptions per action. Failing.", MaxNetworkErrorsPerAction);
					            // Passthrough
					            throw;
				            }
				            break;

				        case DisconnectResolution.CannotBeHandled:
				        case DisconnectResolution.NotResolved:
					        // A disconnect that cannot be handled or resolved disables retries for
					        // all later actions on this handler.
					        _reconnectionEnabled = false;
					        throw;
				    }

				    // Still here? Then a disconnect has happened.
					// Let's try to replace the disks and retry the operation.
					ReplaceDisksSafe(virtualDisksReplacedCallback);
				    Logger.Debug("Retrying {0}", actionName);
				}
		    }
	    }

		///	<summary> Tries to replace the disks after the VM was restarted. In case of VB expect that disks will be replaced. </summary>
		///	<param name="virtualDsksReplacedCallback"> The callback that performs an action when the disks have been replaced. </param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is the try method")]
		private void ReplaceDisksSafe(Action<IDictionary<uint, IVirtualDisk>> virtualDsksReplacedCallback)
		{
			try
			{
				// Only VirtualBox VMs reopen their disks here. For other VMs this does nothing.
				var vbVirtualMachine = _virtualMachine as VirtualBoxVirtualMachine;
				if (vbVirtualMachine != null)
				{
					vbVirtualMachine.OpenDisks();
					// Receives the reopened disk set so the caller can swap its old disk
					// references.
					virtualDsksReplacedCallback?.Invoke(vbVirtualMachine.Disks);
				}
			}
			catch (Exception ex) // ок
			{
				Logger.DebugException(ex, "Virtual machine disks have not been replaced.");
			}
		}
	}
}
