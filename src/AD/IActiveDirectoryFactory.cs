namespace Replay.Common.Implementation.AD
{
    /// <summary>
    /// Opens <see cref="IActiveDirectory"/> views of a domain controller.
    /// </summary>
    public interface IActiveDirectoryFactory
    {
        /// <summary>
        /// The Configuration naming context of this computer's domain controller.
        /// </summary>
        IActiveDirectory Create();

        /// <summary>
        /// The given naming context of this computer's domain controller.
        /// </summary>
        IActiveDirectory Create(NamingContext context);

        /// <summary>
        /// The Configuration naming context of the named server (controller name, domain DNS name
        /// or address).
        /// </summary>
        IActiveDirectory Create(string domain);
    }
}
