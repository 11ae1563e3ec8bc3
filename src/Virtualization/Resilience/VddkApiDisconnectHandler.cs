/*
 * Runs one action against a virtual machine accessed through the VDDK API and keeps retrying it
 * after failures until it succeeds, a limit is hit or the job is cancelled. Each failure is
 * classified by the base class's HandleDisconnect, and the result decides which of two budgets is
 * used: failures with no disconnect consume one-minute waits up to the configured limit, while
 * resolved disconnects are allowed at most three times per action. Between attempts the connection
 * is reset and the disks are hot-replaced, in that order, and the caller's callback receives the
 * new disks. Recovery steps swallow their own failures so that the next attempt still runs.
 */
namespace Replay.Common.Implementation.Virtualization.Resilience
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Replay.Common.Implementation.Virtualization.Configuring;
    using Replay.Common.VddkApi.Contracts.Exceptions;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Helper class for handling VDDK API network connection resets.
    /// </summary>
    public class VddkApiDisconnectHandler : DisconnectHandlerBase
    {
        /// <summary>
        /// The same object the base class receives, kept as the VDDK-specific interface because
        /// only this type exposes stopping the proxy process, resetting the connection and
        /// hot-replacing disks.
        /// </summary>
        private readonly IVddkApiVirtualMachine _vddkApiVirtualMachine;

        private IExportConfigurationService _exportConfigurationService;

        /// <summary>
        /// Initializes a new instance of the <see cref="VddkApiDisconnectHandler"/> class.
        /// </summary>
        /// <param name="exportConfigurationService">The export configuration service.</param>
        /// <param name="virtualMachine">The virtual machine.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public VddkApiDisconnectHandler(
            IExportConfigurationService exportConfigurationService,
            IVddkApiVirtualMachine virtualMachine,
            CancellationToken cancellationToken)
            : base(
                exportConfigurationService,
                virtualMachine,
                cancellationToken)
        {
            _vddkApiVirtualMachine = virtualMachine;
            _exportConfigurationService = exportConfigurationService;
        }

        /// <summary>
        /// Execute a general action on virtual machine, recovering after disconnects.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="actionName">The action to be performed represented as a string.</param>
        /// <param name="virtualDisksReplacedCallback">A callback to be called when the VM disks are replaced.</param>
        /// <exception cref="TimeoutException">Thrown when the export job has timed out.</exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Must not throw.")]
        protected override void ExecuteWithRetryInternal(
            Action action,
            string actionName,
            Action<IDictionary<uint, IVirtualDisk>> virtualDisksReplacedCallback)
        {
            // The configuration is read once per call, so a changed retry limit takes effect for
            // the next action rather than for one already retrying.
            var config = _exportConfigurationService.ReadConfiguration();
            var maxRetryMinutes = config.RetryVddkApiTimeoutMinutes;
            // Counts consecutive failures where no disconnect was detected; each is followed by a
            // one-minute sleep, so the count roughly equals the minutes spent waiting.
            var retryVddkApiMinutes = 0;
            // Never reset inside the loop, so it limits resolved disconnects over the whole
            // action, not per streak.
            int networkExceptionsCount = 0;
            while (true)
            {
                // Checked before every attempt, including the ones after a one-minute sleep and
                // the recovery steps, so cancellation is noticed within about a minute.
                CancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // A successful run returns at once; every other way out of the loop is an
                    // exception.
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    Logger.WarnException(ex, "{0} operation has failed", actionName);

                    // The resolution from the base class selects which budget this failure draws
                    // from; a CannotBeHandled or NotResolved result ends the retries immediately.
                    var resolutionResult = HandleDisconnect();
                    switch (resolutionResult)
                    {
                        case DisconnectResolution.NotDetected:
                        {
                            // With a limit of 3, failures 1 to 3 each wait a minute and retry, and
                            // failure 4 raises the counter to 4, which exceeds 3 and throws; a
                            // limit of 0 fails on the first error.
                            retryVddkApiMinutes++;

                            // no network disconnect => just error
                            if (retryVddkApiMinutes > maxRetryMinutes)
                            {
                                Logger.Debug("Exceeded max number of {0} recovery minutes. Failing.", maxRetryMinutes);

                                throw new TimeoutException(
                                    SafeFormatter.Format(
                                        VirtualizationLocalization.Culture,
                                        VirtualizationLocalization.ExportTimeoutExceptionMessage,
                                        actionName),
                                    ex);
                            }

                            // This check runs after the timeout check, so once the minute budget
                            // is used up even a repair error is reported as a TimeoutException
                            // that wraps it.
                            if (IsDiskNeedsRepairException(ex))
                            {
                                Logger.Debug($"Virtual disk needs repair. Even if we repair the disk, there is high probability that a part of previously written data will be missing or corrupted, so we are failing immediately.");
                                // Rethrown with its original stack and no further recovery or
                                // retry.
                                throw;
                            }

                            Logger.Debug($"Waiting for {retryVddkApiMinutes} minute before retrying)");
                            var waitTimeSpan = TimeSpan.FromMinutes(1);
                            // Sleep comes from the base class; the wait happens before the
                            // connection reset and disk replacement below.
                            Sleep(waitTimeSpan);
                        }

                            break;
                        case DisconnectResolution.Resolved:
                        {
                            // reset the retry counter
                            retryVddkApiMinutes = 0;

                            // there was a recoverable network problem => repeat the operation
                            // this algorithm must be updated if new operations appear
                            ++networkExceptionsCount;
                            // For example, three resolved disconnects each lead to a retry, and
                            // the fourth rethrows the original exception.
                            if (networkExceptionsCount > 3)
                            {
                                Logger.Debug(
                                        "Exceeded max number of {0} network exceptions per action. Failing.",
                                        3);

                                    throw;
                            }
                        }
                        break;
                        case DisconnectResolution.CannotBeHandled:
                        case DisconnectResolution.NotResolved:
                            throw;
                    }

                    // The connection is reset before the disks are replaced, and both steps only
                    // log their own failures, so the next attempt runs even if recovery did not
                    // work.
                    ResetConnectionSafe();
                    ReplaceDisksSafe(virtualDisksReplacedCallback);

                    Logger.Debug("Retrying {0} (minutes {1}/{2})", actionName, retryVddkApiMinutes, maxRetryMinutes);
                }
            }
        }

        protected override void OnDisconnectSpotted()
        {
            // The VDDK proxy process is stopped before the base class handles the disconnect.
            _vddkApiVirtualMachine.StopVddkApiProxyProcess();
            base.OnDisconnectSpotted();
        }

        /// <summary>
        /// Reset the connection without throwing exceptions.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is the try method")]
        private void ResetConnectionSafe()
        {
            try
            {
                // A failure here is logged at debug level only, and the retry loop carries on with
                // the next attempt.
                _vddkApiVirtualMachine.ResetConnection();
            }
            catch (Exception ex)
            {
                Logger.DebugException(ex, "Connection to a virtual machine has not been reset.");
            }
        }

        /// <summary>
        /// Replace the virtual machine disks without throwing exceptions.
        /// </summary>
        /// <param name="virtualDsksReplacedCallback">Action called when replacing disks is finished.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is the try method")]
        private void ReplaceDisksSafe(Action<IDictionary<uint, IVirtualDisk>> virtualDsksReplacedCallback)
        {
            try
            {
                // The map returned by the hot replace is handed to the callback; a null callback
                // skips notification, and an exception thrown inside the callback is swallowed
                // along with replace failures.
                var disks = _vddkApiVirtualMachine.HotDisksReplace();

                if (virtualDsksReplacedCallback != null)
                {
                    virtualDsksReplacedCallback(disks);
                }
            }
            catch (Exception ex)
            {
                Logger.DebugException(ex, "Virtual machine disks have not been replaced.");
            }
        }

        /// <summary>
        /// Walks down the chain of inner exceptions and stops at the first VddkApiException found;
        /// if no exception in the chain has that type, the result is false.
        /// </summary>
        private static bool IsDiskNeedsRepairException(Exception exception)
        {
            while (true)
            {
                var vddkApiException = exception as VddkApiException;
                if (vddkApiException != null)
                {
                    // Only the first VddkApiException in the chain decides the result: its numeric
                    // error code is compared with the single value that this check treats as
                    // needing repair.
                    return (int)vddkApiException.Error == 16006;
                }

                if (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }
                else return false;
            }
        }
    }
}
