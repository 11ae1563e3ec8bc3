/*
 * Pauses execution in an attached debugger and otherwise does nothing, so calls can stay in
 * running code.
 */
namespace Replay.Common.Implementation.Utilities
{
    using System.Diagnostics;

    /// <summary>
    /// Debugger utilities
    /// </summary>
    public static class DebuggerUtils
    {
        /// <summary>
        /// Breaks.
        /// </summary>
        public static void Break()
        {
            if (Debugger.IsAttached)
            {
                // Stops here like a breakpoint.
                Debugger.Break();
            }
        }
    }
}
