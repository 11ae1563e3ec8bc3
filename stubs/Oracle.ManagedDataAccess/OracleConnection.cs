// Stands in for ODP.NET's Oracle.ManagedDataAccess.Client.OracleConnection (Oracle's .NET Framework
// client is not served on NuGet). No database server exists here: Open runs the test's
// Opening handler, which may throw an OracleException or give the connection a Responder that
// answers each command with rows; with no handler Open fails as ODP.NET does when nothing listens.
using System;
using System.Collections.Generic;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : IDisposable
    {
        public OracleConnection()
        {
        }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>Stand-in only: runs on every Open; a test sets it.</summary>
        public static Action<OracleConnection> Opening { get; set; }

        /// <summary>Stand-in only: the rows each command on this connection reads.</summary>
        public Func<OracleCommand, IEnumerable<object[]>> Responder { get; set; }

        public string ConnectionString { get; set; }

        public string HostName { get; set; }

        public string InstanceName { get; set; }

        public string DatabaseName { get; set; }

        public bool IsOpen { get; private set; }

        public bool IsDisposed { get; private set; }

        public void Open()
        {
            var opening = Opening;
            if (opening == null)
            {
                throw new OracleException(12541, "ORA-12541: TNS:no listener");
            }

            opening(this);
            IsOpen = true;
        }

        public void Dispose()
        {
            IsOpen = false;
            IsDisposed = true;
        }
    }
}
