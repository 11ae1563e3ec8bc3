namespace Replay.Common.Ioc
{
    /// <summary>
    /// Resolves the registered implementation of a service type.
    /// </summary>
    public interface IContainer
    {
        T Resolve<T>();
    }
}
