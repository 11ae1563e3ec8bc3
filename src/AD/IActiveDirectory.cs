namespace Replay.Common.Implementation.AD
{
    using System;

    /// <summary>
    /// Reads objects of one directory server, bound with the credentials given to SetCredentials
    /// (or the caller's own identity when none are set). Each result is handed to the callback as
    /// a <see cref="QueryResult"/> that is disposed when the callback returns.
    /// </summary>
    public interface IActiveDirectory
    {
        /// <summary>
        /// Reads the object at the distinguished name <paramref name="path"/>.
        /// </summary>
        void GetObject(string path, Action<QueryResult> resultAction);

        /// <summary>
        /// Runs an LDAP filter from the naming context's root and hands over the first match, if any.
        /// </summary>
        void FindObject(string search, Action<QueryResult> resultAction);

        /// <summary>
        /// Runs an LDAP filter from the naming context's root and hands over every match.
        /// </summary>
        void FindObjects(string search, Action<QueryResult> resultAction);

        /// <summary>
        /// Runs an LDAP filter below the object <paramref name="parentServerDistinguishedName"/>.
        /// </summary>
        void FindChildObjects(string parentServerDistinguishedName, string search, Action<QueryResult> resultAction);

        void SetCredentials(string userName, string password);

        string GetParentDistinguishedName(string distinguishedName);

        bool ValidateCredentials(string userName, string password);

        /// <summary>
        /// The DNS name of the domain the server belongs to, e.g. "corp.local".
        /// </summary>
        string GetDomainName();
    }
}
