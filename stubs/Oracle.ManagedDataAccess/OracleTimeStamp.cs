// Stands in for ODP.NET's Oracle.ManagedDataAccess.Types.OracleTimeStamp (the date parts read).
using System;

namespace Oracle.ManagedDataAccess.Types
{
    public struct OracleTimeStamp
    {
        public OracleTimeStamp(DateTime dt)
        {
            Year = dt.Year;
            Month = dt.Month;
            Day = dt.Day;
            Hour = dt.Hour;
            Minute = dt.Minute;
            Second = dt.Second;
            // Sub-millisecond ticks are dropped here; ODP.NET's OracleTimeStamp keeps them as
            // Millisecond's fraction.
            Millisecond = dt.Millisecond;
        }

        public int Year { get; }

        public int Month { get; }

        public int Day { get; }

        public int Hour { get; }

        public int Minute { get; }

        public int Second { get; }

        public double Millisecond { get; }
    }
}
