namespace Replay.Common.Implementation.Cloud
{
    /// <summary>
    /// How a download or upload treats data already at its target.
    /// </summary>
    public enum FileLoadOption
    {
        /// <summary>The target is written anew.</summary>
        Create = 0,

        /// <summary>The data already at the target is kept and the transfer goes on after it.</summary>
        OpenOrCreateAndAppend = 1
    }
}
