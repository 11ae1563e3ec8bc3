namespace Replay.Common.Implementation.AD
{
    public class ActiveDirectoryFactory : IActiveDirectoryFactory
    {
        #region Public Methods and Operators

        /// <summary>
        /// Creates this instance.
        /// </summary>
        /// <returns>Creates active directory object with Naming context "Configuration"</returns>
        public IActiveDirectory Create()
        {
            // With no argument the Configuration naming context is used, not Default.
            return Create(NamingContext.Configuration);
        }


        /// <summary>
        /// Creates the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>
        /// Creating active directory object with given naming context
        /// </returns>
        public IActiveDirectory Create(NamingContext context)
        {
            // Finds the domain controller through the current machine's domain membership when the
            // object is built.
            return new ActiveDirectory(context);
        }

        /// <summary>
        /// Creates active directory with by setting user object name.
        /// The search will be started from the Configuration naming context, where the Exchange
        /// server and database copy objects its callers look for are kept.
        /// </summary>
        /// <param name="domain">The domain.</param>
        public IActiveDirectory Create(string domain)
        {
            // The domain value is used as the LDAP server name, and the search root is the
            // Configuration naming context.
            return new ActiveDirectory(domain, NamingContext.Configuration);
        }

        #endregion
    }
}
