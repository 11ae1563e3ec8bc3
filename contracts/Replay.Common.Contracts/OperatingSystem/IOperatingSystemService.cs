using System;

namespace Replay.Common.Contracts.OperatingSystem
{
    /// <summary>
    /// Settings of the machine's operating system.
    /// </summary>
    public interface IOperatingSystemService
    {
        /// <summary>The firewall state to leave the machine in, when one is set.</summary>
        WindowsFirewallState? FinalWindowsFirewallState { get; }

        /// <summary>Holds off other changes of the firewall settings until disposed.</summary>
        IDisposable LockForChangingFirewallSettings();

        WindowsFirewallState GetWindowsFirewallState();

        void SetWindowsFirewallState(WindowsFirewallState state);
    }
}
