namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// A database role.
    /// </summary>
    public class Role
    {
        public string Name { get; set; }
    }
}
