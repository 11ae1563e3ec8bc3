// Stands in for ODP.NET's Oracle.ManagedDataAccess.Client.OracleException: the ORA error number
// and message (the stand-in has a public constructor so a test can raise one).
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleException : DbException
    {
        public OracleException(int number, string message)
            : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }
}
