namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    /// <summary>
    /// One line of an INF section. Field 0 is the key; FieldCount does not count it.
    /// </summary>
    public interface IRawInfLine
    {
        /// <summary>
        /// The values of the line without the key, comma-separated.
        /// </summary>
        string Text { get; }

        string Key { get; }

        int FieldCount { get; }

        string GetStringFieldValue(int field);

        int GetIntegerFieldValue(int field);
    }
}
