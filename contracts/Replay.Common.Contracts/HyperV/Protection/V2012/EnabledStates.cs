/*
 * Codes are the WMI numeric values, so each name must keep its number; the ushort backing matches
 * that property's 16-bit width.
 */
namespace Replay.Common.Contracts.HyperV.Protection.V2012
{
    /// <summary>
    /// Msvm_ComputerSystem.EnabledState (Hyper-V 2012 and later).
    /// </summary>
    public enum EnabledStates : ushort
    {
        Unknown = 0,
        Other = 1,
        Running = 2,
        Off = 3,
        ShuttingDown = 4,
        NotApplicable = 5,
        Saved = 6,
        Test = 7,
        Deferred = 8,
        Quiesce = 9,
        Starting = 10
    }
}
