// Stands in for ODP.NET's Oracle.ManagedDataAccess.Client.OracleCommand: ExecuteReader hands back
// the rows the connection's Responder gives for this command (none when it has no Responder).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand(string cmdText, OracleConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public OracleConnection Connection { get; set; }

        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleDataReader ExecuteReader()
        {
            if (Connection == null || !Connection.IsOpen)
            {
                throw new InvalidOperationException("Connection must be open for this operation");
            }

            var rows = Connection.Responder?.Invoke(this) ?? Enumerable.Empty<object[]>();
            return new OracleDataReader(rows.ToList());
        }

        public void Dispose()
        {
        }
    }
}
