/*
 * Checks the by-column-name getters on an IDataReader, both on filled columns and on a row whose
 * every column is DBNull.
 */
using System;
using System.Data;
using Replay.Common.Implementation.Utilities;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class DataReaderExtensionsTests
    {
        /// <summary>
        /// Builds a one-row table with string, int, long and bool columns and advances the reader
        /// onto that row, so callers can read at once; the caller owns and disposes the reader.
        /// </summary>
        private static IDataReader Read(params object[] row)
        {
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Count", typeof(int));
            table.Columns.Add("Size", typeof(long));
            table.Columns.Add("Enabled", typeof(bool));
            table.Rows.Add(row);
            var reader = table.CreateDataReader();
            Assert.True(reader.Read());
            return reader;
        }

        [Fact]
        public void ReadsColumnsByName()
        {
            using (var reader = Read("disk", 3, 5000000000L, true))
            {
                Assert.Equal("disk", reader.GetString("Name"));
                Assert.Equal(3, reader.GetInt32("Count"));
                // 5000000000 is above Int32.MaxValue, so this passes only if the long column is
                // read without narrowing.
                Assert.Equal(5000000000L, reader.GetInt64("Size"));
                Assert.True(reader.GetBoolean("Enabled"));
            }
        }

        [Fact]
        public void NullColumnsGiveNullOrZero()
        {
            // As documented: a NULL column gives null for strings and booleans, 0 for numbers.
            using (var reader = Read(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value))
            {
                Assert.Null(reader.GetString("Name"));
                Assert.Equal(0, reader.GetInt32("Count"));
                Assert.Equal(0L, reader.GetInt64("Size"));
                Assert.Null(reader.GetBoolean("Enabled"));
            }
        }
    }
}
