namespace Replay.Common.Implementation.AD
{
    using System;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Runtime.InteropServices;

    using Replay.Common.Contracts.AD;
    using Replay.Common.Implementation.Win32Api;
    using Replay.Common.Implementation.Win32Api.NativeTypes;
    using Replay.Logging;

    /// <summary>
    /// Class designed to operate with active directory.
    /// </summary>
    public class ActiveDirectory : IActiveDirectory
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly string _machineName;
        private readonly NamingContext _namingContext;
        private string _password;
        private string _userName;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveDirectory" /> class.
        /// </summary>
        /// <param name="namingContext">A structure that contains the distinguished path to the directory service object that the snap-in View menu commands display.</param>
        public ActiveDirectory(NamingContext namingContext)
            : this(DetermineDomainControllerName(), namingContext)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveDirectory" /> class.
        /// </summary>
        /// <param name="domain">The domain DNS name</param>
        /// <param name="namingContext">A structure that contains the distinguished path to the directory service object that the snap-in View menu commands display.</param>
        public ActiveDirectory(string domain, NamingContext namingContext)
        {
            // Despite the parameter name, this value becomes the server part of every LDAP path
            // and the default domain prefix of the user name, so a controller host name, DNS
            // domain name or address all work here.
            _machineName = domain;
            _namingContext = namingContext;
            _logger.Trace("Will use the following domain controller '{0}'", _machineName);
        }

        #endregion

        #region Properties

        private string FullName
        {
            get
            {
                // A bare user name is qualified with the server value, so "admin" against
                // "corp.local" becomes "corp.local\admin"; a name that already holds a backslash
                // is passed unchanged, and with no credentials set this stays null.
                return _userName != null && !_userName.Contains("\\") 
                    ? string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", _machineName, _userName)
                    : _userName;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The default domain name used for active directories.
        /// </summary>
        /// <returns>Returns the name of the domain controller against which the current session authenticated</returns>
        public static string DetermineDomainControllerName()
        {
            // Empty arguments ask for a domain controller of the domain this computer belongs to,
            // so the no-domain constructor only works on a domain-joined machine.
            DomainControllerInfo domainInfo = Win32.GetDomainInfo(string.Empty, string.Empty);
            string controllerName = domainInfo.DomainControllerName;

            // The controller name comes back in UNC form, for example "\\DC01", and the two
            // leading backslashes are removed to give "DC01" for use as an LDAP server name.
            return controllerName.StartsWith(@"\\", StringComparison.Ordinal)
                ? controllerName.Substring(2, controllerName.Length - 2)
                : controllerName;
        }

        /// <summary>
        /// Gets the object.
        /// </summary>
        /// <exception cref="System.Runtime.InteropServices.COMException">Ioexceptions from lower levels into AD domain capabilities...</exception>
        /// <param name="path">The protocol string that define the path to active directory entry.
        /// Must have the appended "LDAP://" protocol.</param>
        /// <param name="resultAction">The action.</param>
        public void GetObject(string path, Action<QueryResult> resultAction)
        {
            _logger.Trace("Getting AD object from path '{0}'.", path);

            using (DirectoryEntry result = GetDirectoryEntry(GetLdapPath(path)))
            {
                try
                {
                    using (var queryResult = new QueryResult(result.Properties))
                    {
                        resultAction(queryResult);
                    }
                }
                catch (COMException ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Finds the object.
        /// </summary>
        /// <param name="search">The search criteria.</param>
        /// <param name="resultAction">The action.</param>
        /// <exception cref="System.Runtime.InteropServices.COMException">If an error occurs while searching for AD object this exception is thrown.</exception>
        /// <exception cref="Replay.Common.Contracts.AD.ActiveDirectoryException">If cannot connect to the domain controller.</exception>
        public void FindObject(string search, Action<QueryResult> resultAction)
        {
            _logger.Trace("Searching AD object with search filter '{0}'.", search);
           
            SearchResult result = null;

            // The searcher is disposed when ExecuteRootLDAPQuery returns, so only the result it
            // captured is used after that.
            ExecuteRootLDAPQuery(search, searcher => result = searcher.FindOne());
            if (result != null)
            {
                using (var queryResult = new QueryResult(result))
                {
                    resultAction(queryResult);
                }
            }
        }

        /// <summary>
        /// Finds the objects.
        /// </summary>
        /// <param name="search">The search criteria.</param>
        /// <param name="resultAction">The action to apply for each search result.</param>
        /// <exception cref="System.Runtime.InteropServices.COMException">If an error occurs while searching for AD object this exception is thrown.</exception>
        /// <exception cref="Replay.Common.Contracts.AD.ActiveDirectoryException">If cannot connect to the domain controller.</exception>
        public void FindObjects(string search, Action<QueryResult> resultAction)
        {
            _logger.Trace("Searching AD objects with search filter '{0}'.", search);

            SearchResultCollection results = null;

            try
            {
                // The collection is disposed both by the using block and in finally; disposing it
                // twice is harmless and covers a callback that throws.
                ExecuteRootLDAPQuery(search, searcher => results = searcher.FindAll());

                if (results != null)
                {
                    using (results)
                    {
                        foreach (SearchResult searchResult in results)
                        {
                            using (var result = new QueryResult(searchResult))
                            {
                                resultAction(result);
                            }
                        }
                    }
                }

            }
            finally
            {
                if (results != null)
                {
                    results.Dispose();
                }
            }
        }

        /// <summary>
        /// Finds the child objects.
        /// </summary>
        /// <param name="parentServerDistinguishedName">Name of the parent server distinguished.</param>
        /// <param name="search">The search.</param>
        /// <param name="resultAction">The add to.</param>
        public void FindChildObjects(string parentServerDistinguishedName, string search, Action<QueryResult> resultAction)
        {
            _logger.Trace("Searching child AD objects with search filter '{0}' with path '{1}'.", search, parentServerDistinguishedName);
            SearchResultCollection results = null;

            try
            {
                using (DirectoryEntry entry = GetDirectoryEntry(GetLdapPath(parentServerDistinguishedName)))
                using (var searcher = new DirectorySearcher(entry, search))
                {
                    searcher.PageSize = 1;
                    results = searcher.FindAll();
                }

                // The results are read after the searcher is disposed; the collection does not
                // depend on the searcher staying alive.
                foreach (SearchResult searchResult in results)
                {
                    using (var result = new QueryResult(searchResult))
                    {
                        resultAction(result);
                    }
                }

            }
            catch (COMException comException)
            {
                HandleException(comException);
            }
            finally
            {
                if (results != null)
                {
                    results.Dispose();
                }
            }
        }


        /// <summary>
        /// Sets the credentials.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        public void SetCredentials(string userName, string password)
        {
            _userName = userName;
            _password = password;
        }

        public string GetParentDistinguishedName(string distinguishedName)
        {
            _logger.Trace("Get parent distinguished name '{0}'.", distinguishedName);
            using (DirectoryEntry entry = GetDirectoryEntry(GetLdapPath(distinguishedName)))
            {
                try
                {
                    using (DirectoryEntry parent = entry.Parent)
                    {
                        string result = parent.Properties["distinguishedName"].Value.ToString();
                        _logger.Trace("Parent distinguished name is '{0}'.", result);
                        return result;
                    }
                }
                catch (COMException comException)
                {
                    HandleException(comException);
                    // HandleException always throws, so this rethrow is never reached; it is there
                    // so the compiler accepts that every path returns or throws.
                    throw;
                }
            }
        }

        /// <summary>
        /// Validates an the credentials in the local computer's domain if the user supplies proper credentials.
        /// </summary>
        /// <param name="userName">Username to authenticate.</param>
        /// <param name="password">Password to authenticate.</param>
        /// <returns>True if the authentication was successful.</returns>
        public static bool ValidateCredentialsByPrincipal(string userName, string password)
        {
            _logger.Trace("Validate credentials for user '{0}'.", userName);

            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
            {
                bool result = principalContext.ValidateCredentials(userName, password);
                _logger.Trace("Validating credentials with result '{0}'.", result);
                return result;
            }
        }

        /// <summary>
        /// Validate User
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        /// <returns>true when successful</returns>
        public bool ValidateCredentials(string userName, string password)
        {
            _logger.Trace("Validate credentials for user '{0}'.", userName);
            try
            {
                // RefreshCache forces the bind; creating the entry alone does not contact the
                // server, so bad credentials only surface here.
                using (var result = new DirectoryEntry(GetLdapRoot(), userName, password))
                {
                    result.RefreshCache();
                }
            }
            catch (COMException comException)
            {
                HandleException(comException);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to validate user in AD.");
                throw;
            }
            
            // Failure is reported only by throwing; this method never returns false.
            return true;
        }

        /// <summary>
        /// Gets the domain in DNS name
        /// </summary>
        /// <exception cref="System.Runtime.InteropServices.COMException">Ioexceptions from lower levels into AD domain capabilities...</exception>
        /// <returns>the domain name in DNS format</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This could take a long time. Method is more appropriate")]
        public string GetDomainName()
        {
            // Not wrapped in using, so the finally block below has to dispose it.
            var rootEntry = GetDirectoryEntry(GetLdapPath("rootDSE"));

            try
            {
                var root = (string)rootEntry.Properties["defaultNamingContext"].Value;
                var result = ConvertToDnsName(root);

                _logger.Info("Successfully got domain name: {0} from root entry path: {1}", result, rootEntry.Path);
                return result;
            }
            catch (COMException comException)
            {
                HandleException(comException);
                throw;
            }
            finally
            {
                // Don't forget to dispose it because we are not wrapping the directory entry in a using block
                rootEntry.Dispose();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the naming context attribute selected by _namingContext from rootDSE, then runs
        /// the search rooted at that distinguished name; COM errors are passed to HandleException,
        /// which always rethrows.
        /// </summary>
        private void ExecuteRootLDAPQuery(string search, Action<DirectorySearcher> searcherAction)
        {
            string rootPath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", GetLdapRoot(), "rootDSE");

            _logger.Trace("Looking for directory entry at path '{0}'", rootPath);

            using (var rootDSE = GetDirectoryEntry(rootPath))
            {
                try
                {
                    // The enum name is used directly as the rootDSE attribute name, so the
                    // NamingContext member names must match the attribute names exactly.
                    var root = rootDSE.Properties[_namingContext.ToString()].Value;

                    using (var directoryEntry = GetDirectoryEntry(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", GetLdapRoot(), root)))
                    using (var searchAction = new DirectorySearcher(directoryEntry, search))
                    {
                        // PageSize 1 turns on paged results, so a search is not stopped at the
                        // server's size limit; any page size above zero does the same.
                        searchAction.PageSize = 1;
                        searcherAction(searchAction);
                    }
                }
                catch (COMException ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Every entry binds with the credentials from SetCredentials; ServerBind is used because
        /// each path names a specific server rather than a domain.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(string path)
        {
            return new DirectoryEntry(path, FullName, _password, AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);
        }

        private string GetLdapPath(string path)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", GetLdapRoot(), path);
        }

        private string GetLdapRoot()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", @"LDAP://", _machineName);
        }

        private static string ConvertToDnsName(string distinguishedName)
        {
            // Turns "DC=corp,DC=local" into "corp.local"; it assumes every component is a DC
            // component.
            return distinguishedName.Replace("DC=", string.Empty).Replace(',', '.');
        }

        /// <summary>
        /// Throws for every non-null exception: three known HRESULTs become localized
        /// ActiveDirectoryException messages, and the rest are rethrown. Rethrowing this way resets
        /// the stack trace.
        /// </summary>
        private static void HandleException(COMException comException)
        {
            if (comException == null)
            {
                return;
            }

            _logger.ErrorException(comException, comException.Message);

            if (comException.ErrorCode == -2147023570)
            {
                throw new ActiveDirectoryException(ActiveDirectoryLocalization.CannotConnectToDomainUsingSpecifiedCredentials, comException);
            }

            if (comException.ErrorCode == -2147016646)
            {
                throw new ActiveDirectoryException(ActiveDirectoryLocalization.CannotResolveDomainNameBecauseDNSISNotOperational, comException);
            }

            if (comException.ErrorCode == -2147463168)
            {
                throw new ActiveDirectoryException(ActiveDirectoryLocalization.TheFormatOfTheSpecifiedDomainNameIsInvalid, comException);
            }

            throw comException;
        }

        #endregion
    }
}
