namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// A BCD store: opens, creates and deletes its objects.
    /// </summary>
    public interface IBcdStore : IWmiBcdObject
    {
        IBcdObject OpenObject(string objectId);

        IBcdObject CreateObject(BcdObjectType objectType, string guid = null);

        void DeleteObject(string objectId);
    }
}
