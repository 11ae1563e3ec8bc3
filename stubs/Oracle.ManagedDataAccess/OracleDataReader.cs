// Stands in for ODP.NET's Oracle.ManagedDataAccess.Client.OracleDataReader over rows held in
// memory: each getter converts the row's value as ODP.NET would hand it over.
using System;
using System.Collections.Generic;
using System.Globalization;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleDataReader : IDisposable
    {
        private readonly IList<object[]> _rows;
        private int _index = -1;

        internal OracleDataReader(IList<object[]> rows)
        {
            _rows = rows;
        }

        public bool Read()
        {
            return ++_index < _rows.Count;
        }

        public bool IsDBNull(int i)
        {
            var value = Value(i);
            return value == null || value is DBNull;
        }

        public int GetInt32(int i) => Convert.ToInt32(Value(i), CultureInfo.InvariantCulture);

        public long GetInt64(int i) => Convert.ToInt64(Value(i), CultureInfo.InvariantCulture);

        public float GetFloat(int i) => Convert.ToSingle(Value(i), CultureInfo.InvariantCulture);

        public string GetString(int i) => (string)Value(i);

        public DateTime GetDateTime(int i) => (DateTime)Value(i);

        public OracleTimeStamp GetOracleTimeStamp(int i) => new OracleTimeStamp((DateTime)Value(i));

        /// <summary>
        /// Dispose does nothing here, so the reader keeps reading afterwards; ODP.NET's
        /// OracleDataReader is closed by Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        private object Value(int i) => _rows[_index][i];
    }
}
