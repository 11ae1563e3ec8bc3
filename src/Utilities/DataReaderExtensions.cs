namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    /// <summary>
    /// Provides extension methods for the IDataReader interface for retrieving a specified data type.
    /// </summary>
    public static class DataReaderExtensions
    {
        /// <summary>
        /// Returns the value of the specified as String.
        /// </summary>
        /// <param name="dataReader">The <see cref="System.Data.IDataReader"/> instance to work with.</param>
        /// <param name="columnName">The name of the column to find.</param>
        /// <returns>The value of the column represented as a <see cref="System.String"/>. If the value is null <c>null</c> is returned.</returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "We need this only for reader")]
        public static string GetString(this IDataReader dataReader, string columnName)
        {
            // Only a null reader is checked; an unknown column name lets the reader's indexer
            // throw.
            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader");
            }

            // A database NULL comes back as DBNull.Value, not null, and gives null as documented.
            return dataReader[columnName] != null && !Convert.IsDBNull(dataReader[columnName]) ? dataReader[columnName].ToString() : null;
        }

        /// <summary>
        /// Returns the value of the specified as 32-bit integer.
        /// </summary>
        /// <param name="dataReader">The <see cref="System.Data.IDataReader"/> instance to work with.</param>
        /// <param name="columnName">The name of the column to find.</param>
        /// <returns>The value of the column represented as a <see cref="System.Int32"/>. If the value is null 0 is returned.</returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "We need this only for reader")]
        public static int GetInt32(this IDataReader dataReader, string columnName)
        {
            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader");
            }

            // Null handling depends on the ToInt32 extension; the indexer returns DBNull.Value for
            // database NULL.
            return dataReader[columnName].ToInt32();
        }

        /// <summary>
        /// Returns the value of the specified as 64-bit integer.
        /// </summary>
        /// <param name="dataReader">The <see cref="System.Data.IDataReader"/> instance to work with.</param>
        /// <param name="columnName">The name of the column to find.</param>
        /// <returns>The value of the column represented as a <see cref="System.Int64"/>. If the value is null 0 is returned.</returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "We need this only for reader")]
        public static long GetInt64(this IDataReader dataReader, string columnName)
        {
            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader");
            }

            // Same as GetInt32: the column value is passed as is, so DBNull handling rests on
            // ToInt64.
            return dataReader[columnName].ToInt64();
        }

        /// <summary>
        /// Returns the value of the specified as a <see cref="System.Boolean"/>.
        /// </summary>
        /// <param name="dataReader">The <see cref="System.Data.IDataReader"/> instance to work with.</param>
        /// <param name="columnName">The name of the column to find.</param>
        /// <returns>The value of the column represented as a <see cref="System.Boolean"/>. If the value is null <c>null</c> is returned.</returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "We need this only for reader")]
        public static bool? GetBoolean(this IDataReader dataReader, string columnName)
        {
            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader");
            }

            // A NULL column (DBNull.Value, which Convert.ToBoolean cannot convert) gives null.
            return dataReader[columnName] == null || Convert.IsDBNull(dataReader[columnName]) ? (bool?)null : Convert.ToBoolean(dataReader[columnName], CultureInfo.InvariantCulture);
        }
    }
}
