namespace Replay.Common.Implementation.AD
{
    /// <summary>
    /// A naming context of a directory, named by the rootDSE attribute that holds its
    /// distinguished name: ToString gives that attribute name ("configurationNamingContext", ...).
    /// </summary>
    public sealed class NamingContext
    {
        /// <summary>
        /// The forest-wide Configuration partition (sites, services such as Exchange).
        /// </summary>
        public static readonly NamingContext Configuration = new NamingContext("configurationNamingContext");

        /// <summary>
        /// The domain partition (users, computers).
        /// </summary>
        public static readonly NamingContext Default = new NamingContext("defaultNamingContext");

        private readonly string _rootDseAttribute;

        private NamingContext(string rootDseAttribute)
        {
            _rootDseAttribute = rootDseAttribute;
        }

        public override string ToString()
        {
            return _rootDseAttribute;
        }
    }
}
