namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// Makes an interaction helper for one Oracle instance.
    /// </summary>
    public interface IOracleInteractionHelperFactory
    {
        IOracleInteractionHelper Create(ConnectionInfo connectionInfo);
    }
}
